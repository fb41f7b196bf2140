/*
 * Encrypts a batch of picked files into a library folder one at a time and can then delete or
 * shred each original after checking that it decrypts. Two completion sources gate the flow:
 * OnAppearing waits on _start, which is released by Start, Close, CancelAsync or Abandon, or at
 * once by the constructor when the delete options are hidden. It then runs EncryptAsync per row in
 * order and completes _finished, which callers await through Finished. Copies under the cache
 * directory are deleted after each processed row, whatever its outcome.
 */
using Ixvalio.MediaEncryptor.Core;

using Microsoft.Maui.Storage;

using System.Globalization;
using System.Security.Cryptography;

using Str = Ixvalio.MediaEncryptor.Resources.Strings.AppResources;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// 将文件加密到文件库的过程,可以批量操作
/// </summary>
public partial class EncryptPage
{
    /// <summary>剪辑器没有直接给出文件而是把结果放进了缓存目录,生成过的拷贝要随手收掉</summary>
    private static readonly string[] CopyFolders =
    [
        .. new[] { FileSystem.CacheDirectory }.Select(folder =>
            $@"{Path.TrimEndingDirectorySeparator(folder)}{Path.DirectorySeparatorChar}")
    ];

    private readonly string _folder;
    private readonly LibraryPassword _password;
    private readonly List<EncryptRow> _rows;
    /// <summary>
    /// Checked at the start of each row and passed into probing and encryption, so once cancelled
    /// every remaining row throws immediately and is marked Cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Set once the appearing handler begins; Close and Abandon complete _finished themselves only
    /// while this is still false, because otherwise the loop does it.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Snapshots of the checkboxes taken at start, so later toggles cannot change the batch.
    /// </summary>
    private bool _delete, _wipe;
    private readonly TaskCompletionSource _finished = new();
    private readonly TaskCompletionSource _start = new();
    private bool _closing;

    /// <summary>
    /// 写入文件库的文件路径;无论成功或失败都记录下来
    /// </summary>
    public List<string> Written { get; } = [];

    public EncryptPage(string folder, LibraryPassword password, IReadOnlyList<string> files)
    {
        InitializeComponent();
        PageKeys.OnKey(this, KeyAction.Boss, () => AppLock.Boss(Window));
        PageKeys.OnEscape(this, () => SendBackButtonPressed());
        // Keeps a 16-unit margin on each side and caps the width at 640, e.g. a width of 500 gives
        // 468; never negative.
        SizeChanged += (_, _) => bdDialog.WidthRequest = Math.Max(0, Math.Min(640, Width - 32));
        _folder = folder;
        _password = password;
        _rows = [.. files.Select(path => new EncryptRow(path))];
        cvRows.ItemsSource = _rows;
        lbTitle.Text = _rows.Count == 1 ? Str.Encrypt_TitleOne : string.Format(CultureInfo.CurrentCulture, Str.Encrypt_TitleMany, _rows.Count);
        // A single cache copy hides both delete options for the whole batch and shows the gallery
        // note instead.
        if (_rows.Any(row => IsPickerCopy(row.Path)))
        {
            grWipe.IsVisible = false;
            grDelete.IsVisible = false;
            lbDeleteInGallery.IsVisible = true;
        }
        // With options visible the batch waits for Start; otherwise it is released now so
        // encryption begins on appearing.
        if (grDelete.IsVisible)
        {
            btStart.IsVisible = btClose.IsVisible = true;
            btCancel.IsVisible = false;
        }
        else _start.TrySetResult(); // 没有要先问的问题时直接开工
        ShowSummary();
    }

    /// <summary>
    /// Each entry ends with a separator, so with a cache of /data/cache the path /data/cache2/x
    /// does not match.
    /// </summary>
    private static bool IsPickerCopy(string path) =>
        CopyFolders.Any(folder => path.StartsWith(folder, StringComparison.Ordinal));

    internal static void DeletePickerCopy(string path)
    {
        // Files outside the cache are never touched here.
        if (!IsPickerCopy(path) || !File.Exists(path)) return;

        File.Delete(path);
        var folder = Path.GetDirectoryName(path);
        // The parent is normalised the same way as the entries, so the cache root itself is never
        // removed, only an emptied subfolder.
        if (!CopyFolders.Contains($"{Path.TrimEndingDirectorySeparator(folder)}{Path.DirectorySeparatorChar}")
            && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }

    /// <summary>用户刚选中还没点开始时会关掉页面</summary>
    internal bool IsWaiting => !_closing && !_start.Task.IsCompleted;

    /// <summary>用户改变了主意,文件库在主页锁上之前就锁回去了</summary>
    internal bool Abandoned { get; private set; }

    internal void Abandon()
    {
        Abandoned = true;
        _start.TrySetResult();
        // If the loop never began, nothing else would complete _finished.
        if (!_started) _finished.TrySetResult();
    }

    /// <summary>批量任务是否都完成了</summary>
    public Task Finished => _finished.Task;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started) return; // 从剪辑器返回时还会出现一次

        _started = true;
        await _start.Task;
        // Close or Abandon released the wait; the batch ends without encrypting anything.
        if (_closing || Abandoned)
        {
            _finished.TrySetResult();
            return;
        }
        _delete = cbDelete.IsChecked;
        _wipe = cbWipe.IsChecked;
        grDelete.IsEnabled = grWipe.IsEnabled = false;
        for (var i = 0; i < _rows.Count; i++)
        {
            // Rows run strictly in sequence; the index feeds the overall progress bar.
            await EncryptAsync(_rows[i], i);
            ShowSummary();
        }
        pbTotal.Progress = 1;
        btCancel.IsVisible = false;
        btClose.IsVisible = true;
        _finished.TrySetResult();
    }

    private async Task EncryptAsync(EncryptRow row, int index)
    {
        var token = _cancel.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            row.Status = Str.Encrypt_Reading;
            var details = await Task.Run(() => MediaProbe.ReadAsync(row.Path, token), token);
            // An over-limit row is neither done nor failed, so the summary counts it in neither;
            // the finally still removes a cache copy.
            if (!Purchases.Allows(details.Duration))
            {
                Telemetry.Track("trial_limit_hit", ("where", "encrypt"));
                row.Status = Str.Encrypt_OverLimit;
                row.Details = string.Format(CultureInfo.CurrentCulture, Str.Encrypt_OverLimitDetails, LibraryCard.FormatDuration(details.Duration));
                btBuy.Text = Str.Purchase_Buy;
                SemanticProperties.SetDescription(btBuy, btBuy.Text);
                btBuy.IsVisible = true;
                return;
            }
            var destination = Path.Combine(_folder, Core.MediaFileEncryptor.CreateFileName());
            Written.Add(destination); // 放进列表后文件名就会在失败时保留下来
            var ended = false;
            var progress = new Progress<double>(value =>
            {
                if (ended) return;
                row.Status = value.ToString("P0", CultureInfo.CurrentCulture);
                // Overall progress counts finished rows plus the current fraction, e.g. row index
                // 1 of 4 at 0.5 gives (1 + 0.5) / 4 = 0.375.
                pbTotal.Progress = (index + value) / _rows.Count;
            });
            try
            {
                await Core.MediaFileEncryptor.EncryptAsync(row.Path, destination, _password, details, progress, token);
            }
            finally
            {
                ended = true; // 取消之后已经到的回调不应再改这一行
            }
            // Read before DeleteOriginalAsync, which may remove the file.
            var size = new FileInfo(row.Path).Length;
            row.Details = (details.Duration > TimeSpan.Zero ? LibraryCard.FormatDuration(details.Duration) + " · " : "") + LibraryCard.FormatSize(size) + " → " + Path.GetFileName(destination);
            Telemetry.Track("file_encrypted", ("type", Core.MediaInfo.KindOf(row.Path).ToString().ToLowerInvariant()), ("size", Telemetry.SizeBucket(size)), ("duration", Telemetry.DurationBucket(details.Duration)));
            // Marked done before deletion, so a problem removing the original still counts the row
            // as encrypted; DeleteOriginalAsync reports its listed errors in the row details
            // instead of throwing them.
            row.IsDone = true;
            if (_delete) await DeleteOriginalAsync(row, destination);
            row.Status = Str.Encrypt_Done;
        }
        catch (OperationCanceledException)
        {
            // A cancelled row is not marked failed, so it does not raise the failed count.
            row.Status = Str.Encrypt_Cancelled;
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "encrypt");
            row.Status = Str.Encrypt_Failed;
            row.Details = LibraryCard.Describe(ex);
            row.IsFailed = true;
        }
        finally
        {
            // 剪辑器没有直接给出文件而是缓存目录里的拷贝,用完就收掉
            try { DeletePickerCopy(row.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Telemetry.Error(ex, "encrypt");
                // Appends to earlier details on a new line rather than replacing them.
                row.Details = string.IsNullOrEmpty(row.Details) ? ex.Message : row.Details + Environment.NewLine + ex.Message;
            }
        }
    }

    private async Task DeleteOriginalAsync(EncryptRow row, string destination)
    {
        row.Status = Str.Encrypt_Checking;
        // Set by the shredder's callback, so the message tells a failure after wiping began from
        // one before it.
        var wiping = false;
        try
        {
            if (await Core.MediaFileEncryptor.VerifyAsync(row.Path, destination, _password)) // 再解一遍,不能解出就不动原文件
            {
                if (_wipe)
                {
                    row.Status = Str.Encrypt_Wiping;
                    await FileShredder.WipeAsync(row.Path, () => wiping = true);
                }
                else File.Delete(row.Path);
            }
            else row.Details = string.Format(CultureInfo.CurrentCulture, Str.Encrypt_OriginalKept, Str.Encrypt_Failed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException)
        {
            Telemetry.Error(ex, "encrypt");
            // 删除失败反而要把原文件留着,不然那会是唯一剩下的一份
            row.Details = string.Format(CultureInfo.CurrentCulture, wiping ? Str.Encrypt_WipeFailed : Str.Encrypt_OriginalKept, ex is InvalidDataException ? Str.Encrypt_Failed : LibraryCard.Describe(ex));
        }
    }

    /// <summary>正在加密时不让丢掉口令</summary>
    public async Task CancelAsync()
    {
        // Never started means nothing to wait for.
        if (!_started) return;

        _closed.Cancel();
        _cancel.Cancel();
        // If the loop was still waiting, it now runs with a cancelled token: every row is marked
        // Cancelled, cache copies are removed, and _finished completes, which the await below
        // waits for.
        _start.TrySetResult(); // 还在等开始的也一起放行
        await Finished;
    }

    private void ShowSummary()
    {
        var done = _rows.Count(row => row.IsDone);
        var failed = _rows.Count(row => row.IsFailed);
        lbSummary.Text = failed == 0 ? string.Format(CultureInfo.CurrentCulture, Str.Encrypt_Summary, done, _rows.Count)
            : string.Format(CultureInfo.CurrentCulture, Str.Encrypt_SummaryFailed, done, _rows.Count, failed);
    }

    /// <summary>标签也是命中目标,点标签等于点复选框</summary>
    private void DeleteLabel_Tapped(object sender, TappedEventArgs e)
    {
        // The group is disabled once the batch starts, so tapping then does nothing.
        if (grDelete.IsEnabled) cbDelete.IsChecked = !cbDelete.IsChecked;
    }

    private void Delete_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        grWipe.IsEnabled = e.Value; // 删除和销毁并列在下面,这里用禁用而不是隐藏来表示只在删除开启时可选
    }

    private void WipeLabel_Tapped(object sender, TappedEventArgs e)
    {
        if (grWipe.IsEnabled) cbWipe.IsChecked = !cbWipe.IsChecked;
    }

    private async void Buy_Clicked(object sender, EventArgs e)
    {
        btBuy.IsEnabled = false;
        await ProPage.ShowAsync(this);
        btBuy.IsEnabled = true;
        // The button stays only if the purchase page did not make the user Pro.
        btBuy.IsVisible = !Purchases.IsPro;
    }

    private void Start_Clicked(object sender, EventArgs e)
    {
        btStart.IsVisible = btClose.IsVisible = false;
        btCancel.IsVisible = true;
        _start.TrySetResult();
    }

    private void Cancel_Clicked(object sender, EventArgs e)
    {
        // Disabled so the token is cancelled from this button once; the current row stops at its
        // next token check.
        btCancel.IsEnabled = false;
        _cancel.Cancel();
    }

    private async void Close_Clicked(object sender, EventArgs e)
    {
        // Guards against a second close while the pop is in flight.
        if (_closing) return;

        _closing = true;
        try { await Navigation.PopModalAsync(); }
        finally
        {
            // In a finally so a waiting loop is still released if the pop throws; the loop then
            // sees _closing and completes _finished itself.
            _start.TrySetResult(); // 还在等开始的也一起放行
            if (!_started) _finished.TrySetResult();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // 正在加密时不能点掉;任务做完或还没开始时才关
        if (_finished.Task.IsCompleted || !_start.Task.IsCompleted) Close_Clicked(this, EventArgs.Empty);
        // Always reports the press as handled, so the system never pops the page directly; Close
        // runs only when the batch is finished or still waiting for Start.
        return true;
    }
}
