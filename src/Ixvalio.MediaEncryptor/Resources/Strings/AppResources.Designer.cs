namespace Ixvalio.MediaEncryptor.Resources.Strings {
    
    
    /// <summary>
    ///   Класс ресурса со строгой привязкой типов для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или полностью перестройте последний проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ixvalio.MediaEncryptor.Resources.Strings.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой привязкой типов.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        public static string BrandName {
            get {
                return ResourceManager.GetString("BrandName", resourceCulture);
            }
        }
        
        public static string Camera_Close {
            get {
                return ResourceManager.GetString("Camera_Close", resourceCulture);
            }
        }
        
        public static string Camera_Failed {
            get {
                return ResourceManager.GetString("Camera_Failed", resourceCulture);
            }
        }
        
        public static string Camera_FrameSize {
            get {
                return ResourceManager.GetString("Camera_FrameSize", resourceCulture);
            }
        }
        
        public static string Camera_FreeLimit {
            get {
                return ResourceManager.GetString("Camera_FreeLimit", resourceCulture);
            }
        }
        
        public static string Camera_FreeStopped {
            get {
                return ResourceManager.GetString("Camera_FreeStopped", resourceCulture);
            }
        }
        
        public static string Camera_Light {
            get {
                return ResourceManager.GetString("Camera_Light", resourceCulture);
            }
        }
        
        public static string Camera_NoCamera {
            get {
                return ResourceManager.GetString("Camera_NoCamera", resourceCulture);
            }
        }
        
        public static string Camera_NoPermission {
            get {
                return ResourceManager.GetString("Camera_NoPermission", resourceCulture);
            }
        }
        
        public static string Camera_OpenLast {
            get {
                return ResourceManager.GetString("Camera_OpenLast", resourceCulture);
            }
        }
        
        public static string Camera_Photo {
            get {
                return ResourceManager.GetString("Camera_Photo", resourceCulture);
            }
        }
        
        public static string Camera_PhotoFailed {
            get {
                return ResourceManager.GetString("Camera_PhotoFailed", resourceCulture);
            }
        }
        
        public static string Camera_PhotoSaved {
            get {
                return ResourceManager.GetString("Camera_PhotoSaved", resourceCulture);
            }
        }
        
        public static string Camera_Record {
            get {
                return ResourceManager.GetString("Camera_Record", resourceCulture);
            }
        }
        
        public static string Camera_Size {
            get {
                return ResourceManager.GetString("Camera_Size", resourceCulture);
            }
        }
        
        public static string Camera_Size4K {
            get {
                return ResourceManager.GetString("Camera_Size4K", resourceCulture);
            }
        }
        
        public static string Camera_SizeP {
            get {
                return ResourceManager.GetString("Camera_SizeP", resourceCulture);
            }
        }
        
        public static string Camera_SoundOff {
            get {
                return ResourceManager.GetString("Camera_SoundOff", resourceCulture);
            }
        }
        
        public static string Camera_SoundOn {
            get {
                return ResourceManager.GetString("Camera_SoundOn", resourceCulture);
            }
        }
        
        public static string Camera_StopRecording {
            get {
                return ResourceManager.GetString("Camera_StopRecording", resourceCulture);
            }
        }
        
        public static string Camera_Switch {
            get {
                return ResourceManager.GetString("Camera_Switch", resourceCulture);
            }
        }
        
        public static string Camera_TakePhoto {
            get {
                return ResourceManager.GetString("Camera_TakePhoto", resourceCulture);
            }
        }
        
        public static string Camera_Video {
            get {
                return ResourceManager.GetString("Camera_Video", resourceCulture);
            }
        }
        
        public static string Camera_VideoSaved {
            get {
                return ResourceManager.GetString("Camera_VideoSaved", resourceCulture);
            }
        }
        
        public static string Camera_Zoom {
            get {
                return ResourceManager.GetString("Camera_Zoom", resourceCulture);
            }
        }
        
        public static string Common_OK {
            get {
                return ResourceManager.GetString("Common_OK", resourceCulture);
            }
        }
        
        public static string Downloads_InFilesPad {
            get {
                return ResourceManager.GetString("Downloads_InFilesPad", resourceCulture);
            }
        }
        
        public static string Downloads_InFilesPhone {
            get {
                return ResourceManager.GetString("Downloads_InFilesPhone", resourceCulture);
            }
        }
        
        public static string Downloads_Unavailable {
            get {
                return ResourceManager.GetString("Downloads_Unavailable", resourceCulture);
            }
        }
        
        public static string Empty_SavedTo {
            get {
                return ResourceManager.GetString("Empty_SavedTo", resourceCulture);
            }
        }
        
        public static string Empty_Step1Text {
            get {
                return ResourceManager.GetString("Empty_Step1Text", resourceCulture);
            }
        }
        
        public static string Empty_Step1Title {
            get {
                return ResourceManager.GetString("Empty_Step1Title", resourceCulture);
            }
        }
        
        public static string Empty_Step2Text {
            get {
                return ResourceManager.GetString("Empty_Step2Text", resourceCulture);
            }
        }
        
        public static string Empty_Step2Title {
            get {
                return ResourceManager.GetString("Empty_Step2Title", resourceCulture);
            }
        }
        
        public static string Empty_Step3Text {
            get {
                return ResourceManager.GetString("Empty_Step3Text", resourceCulture);
            }
        }
        
        public static string Empty_Step3Title {
            get {
                return ResourceManager.GetString("Empty_Step3Title", resourceCulture);
            }
        }
        
        public static string Empty_Title {
            get {
                return ResourceManager.GetString("Empty_Title", resourceCulture);
            }
        }
        
        public static string Encrypt_Cancelled {
            get {
                return ResourceManager.GetString("Encrypt_Cancelled", resourceCulture);
            }
        }
        
        public static string Encrypt_CancelRest {
            get {
                return ResourceManager.GetString("Encrypt_CancelRest", resourceCulture);
            }
        }
        
        public static string Encrypt_Changed {
            get {
                return ResourceManager.GetString("Encrypt_Changed", resourceCulture);
            }
        }
        
        public static string Encrypt_Checking {
            get {
                return ResourceManager.GetString("Encrypt_Checking", resourceCulture);
            }
        }
        
        public static string Encrypt_Close {
            get {
                return ResourceManager.GetString("Encrypt_Close", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteClosed {
            get {
                return ResourceManager.GetString("Encrypt_DeleteClosed", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteDeclined {
            get {
                return ResourceManager.GetString("Encrypt_DeleteDeclined", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteGalleryHint {
            get {
                return ResourceManager.GetString("Encrypt_DeleteGalleryHint", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteHint {
            get {
                return ResourceManager.GetString("Encrypt_DeleteHint", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteInGallery {
            get {
                return ResourceManager.GetString("Encrypt_DeleteInGallery", resourceCulture);
            }
        }
        
        public static string Encrypt_DeleteOriginals {
            get {
                return ResourceManager.GetString("Encrypt_DeleteOriginals", resourceCulture);
            }
        }
        
        public static string Encrypt_DeletePhotosHint {
            get {
                return ResourceManager.GetString("Encrypt_DeletePhotosHint", resourceCulture);
            }
        }
        
        public static string Encrypt_Done {
            get {
                return ResourceManager.GetString("Encrypt_Done", resourceCulture);
            }
        }
        
        public static string Encrypt_Failed {
            get {
                return ResourceManager.GetString("Encrypt_Failed", resourceCulture);
            }
        }
        
        public static string Encrypt_GalleryFailed {
            get {
                return ResourceManager.GetString("Encrypt_GalleryFailed", resourceCulture);
            }
        }
        
        public static string Encrypt_InfoTooLarge {
            get {
                return ResourceManager.GetString("Encrypt_InfoTooLarge", resourceCulture);
            }
        }
        
        public static string Encrypt_Note {
            get {
                return ResourceManager.GetString("Encrypt_Note", resourceCulture);
            }
        }
        
        public static string Encrypt_NotInGallery {
            get {
                return ResourceManager.GetString("Encrypt_NotInGallery", resourceCulture);
            }
        }
        
        public static string Encrypt_NotWholeAsset {
            get {
                return ResourceManager.GetString("Encrypt_NotWholeAsset", resourceCulture);
            }
        }
        
        public static string Encrypt_OriginalKept {
            get {
                return ResourceManager.GetString("Encrypt_OriginalKept", resourceCulture);
            }
        }
        
        public static string Encrypt_OverLimit {
            get {
                return ResourceManager.GetString("Encrypt_OverLimit", resourceCulture);
            }
        }
        
        public static string Encrypt_OverLimitDetails {
            get {
                return ResourceManager.GetString("Encrypt_OverLimitDetails", resourceCulture);
            }
        }
        
        public static string Encrypt_PhotosFailed {
            get {
                return ResourceManager.GetString("Encrypt_PhotosFailed", resourceCulture);
            }
        }
        
        public static string Encrypt_Reading {
            get {
                return ResourceManager.GetString("Encrypt_Reading", resourceCulture);
            }
        }
        
        public static string Encrypt_Start {
            get {
                return ResourceManager.GetString("Encrypt_Start", resourceCulture);
            }
        }
        
        public static string Encrypt_Summary {
            get {
                return ResourceManager.GetString("Encrypt_Summary", resourceCulture);
            }
        }
        
        public static string Encrypt_SummaryFailed {
            get {
                return ResourceManager.GetString("Encrypt_SummaryFailed", resourceCulture);
            }
        }
        
        public static string Encrypt_TitleMany {
            get {
                return ResourceManager.GetString("Encrypt_TitleMany", resourceCulture);
            }
        }
        
        public static string Encrypt_TitleOne {
            get {
                return ResourceManager.GetString("Encrypt_TitleOne", resourceCulture);
            }
        }
        
        public static string Encrypt_Waiting {
            get {
                return ResourceManager.GetString("Encrypt_Waiting", resourceCulture);
            }
        }
        
        public static string Encrypt_Wipe {
            get {
                return ResourceManager.GetString("Encrypt_Wipe", resourceCulture);
            }
        }
        
        public static string Encrypt_WipeFailed {
            get {
                return ResourceManager.GetString("Encrypt_WipeFailed", resourceCulture);
            }
        }
        
        public static string Encrypt_WipeHint {
            get {
                return ResourceManager.GetString("Encrypt_WipeHint", resourceCulture);
            }
        }
        
        public static string Encrypt_Wiping {
            get {
                return ResourceManager.GetString("Encrypt_Wiping", resourceCulture);
            }
        }
        
        public static string Generator_Copied {
            get {
                return ResourceManager.GetString("Generator_Copied", resourceCulture);
            }
        }
        
        public static string Generator_Copy {
            get {
                return ResourceManager.GetString("Generator_Copy", resourceCulture);
            }
        }
        
        public static string Generator_Hint {
            get {
                return ResourceManager.GetString("Generator_Hint", resourceCulture);
            }
        }
        
        public static string Generator_New {
            get {
                return ResourceManager.GetString("Generator_New", resourceCulture);
            }
        }
        
        public static string Generator_Title {
            get {
                return ResourceManager.GetString("Generator_Title", resourceCulture);
            }
        }
        
        public static string Generator_Use {
            get {
                return ResourceManager.GetString("Generator_Use", resourceCulture);
            }
        }
        
        public static string Help_A1 {
            get {
                return ResourceManager.GetString("Help_A1", resourceCulture);
            }
        }
        
        public static string Help_A2 {
            get {
                return ResourceManager.GetString("Help_A2", resourceCulture);
            }
        }
        
        public static string Help_A3 {
            get {
                return ResourceManager.GetString("Help_A3", resourceCulture);
            }
        }
        
        public static string Help_A4 {
            get {
                return ResourceManager.GetString("Help_A4", resourceCulture);
            }
        }
        
        public static string Help_A5 {
            get {
                return ResourceManager.GetString("Help_A5", resourceCulture);
            }
        }
        
        public static string Help_A6 {
            get {
                return ResourceManager.GetString("Help_A6", resourceCulture);
            }
        }
        
        public static string Help_A6Website {
            get {
                return ResourceManager.GetString("Help_A6Website", resourceCulture);
            }
        }
        
        public static string Help_A7 {
            get {
                return ResourceManager.GetString("Help_A7", resourceCulture);
            }
        }
        
        public static string Help_A7Website {
            get {
                return ResourceManager.GetString("Help_A7Website", resourceCulture);
            }
        }
        
        public static string Help_A8 {
            get {
                return ResourceManager.GetString("Help_A8", resourceCulture);
            }
        }
        
        public static string Help_AnswerHidden {
            get {
                return ResourceManager.GetString("Help_AnswerHidden", resourceCulture);
            }
        }
        
        public static string Help_AnswerShown {
            get {
                return ResourceManager.GetString("Help_AnswerShown", resourceCulture);
            }
        }
        
        public static string Help_Intro {
            get {
                return ResourceManager.GetString("Help_Intro", resourceCulture);
            }
        }
        
        public static string Help_NoAnswer {
            get {
                return ResourceManager.GetString("Help_NoAnswer", resourceCulture);
            }
        }
        
        public static string Help_Q1 {
            get {
                return ResourceManager.GetString("Help_Q1", resourceCulture);
            }
        }
        
        public static string Help_Q2 {
            get {
                return ResourceManager.GetString("Help_Q2", resourceCulture);
            }
        }
        
        public static string Help_Q3 {
            get {
                return ResourceManager.GetString("Help_Q3", resourceCulture);
            }
        }
        
        public static string Help_Q4 {
            get {
                return ResourceManager.GetString("Help_Q4", resourceCulture);
            }
        }
        
        public static string Help_Q5 {
            get {
                return ResourceManager.GetString("Help_Q5", resourceCulture);
            }
        }
        
        public static string Help_Q6 {
            get {
                return ResourceManager.GetString("Help_Q6", resourceCulture);
            }
        }
        
        public static string Help_Q7 {
            get {
                return ResourceManager.GetString("Help_Q7", resourceCulture);
            }
        }
        
        public static string Help_Q8 {
            get {
                return ResourceManager.GetString("Help_Q8", resourceCulture);
            }
        }
        
        public static string Help_QuestionState {
            get {
                return ResourceManager.GetString("Help_QuestionState", resourceCulture);
            }
        }
        
        public static string Help_Search {
            get {
                return ResourceManager.GetString("Help_Search", resourceCulture);
            }
        }
        
        public static string Help_SectionFiles {
            get {
                return ResourceManager.GetString("Help_SectionFiles", resourceCulture);
            }
        }
        
        public static string Help_SectionPassword {
            get {
                return ResourceManager.GetString("Help_SectionPassword", resourceCulture);
            }
        }
        
        public static string Help_SectionPrivacy {
            get {
                return ResourceManager.GetString("Help_SectionPrivacy", resourceCulture);
            }
        }
        
        public static string Help_SectionPro {
            get {
                return ResourceManager.GetString("Help_SectionPro", resourceCulture);
            }
        }
        
        public static string Help_Support {
            get {
                return ResourceManager.GetString("Help_Support", resourceCulture);
            }
        }
        
        public static string Help_Title {
            get {
                return ResourceManager.GetString("Help_Title", resourceCulture);
            }
        }
        
        public static string Journal_Many {
            get {
                return ResourceManager.GetString("Journal_Many", resourceCulture);
            }
        }
        
        public static string Journal_Ok {
            get {
                return ResourceManager.GetString("Journal_Ok", resourceCulture);
            }
        }
        
        public static string Journal_Text {
            get {
                return ResourceManager.GetString("Journal_Text", resourceCulture);
            }
        }
        
        public static string Journal_Title {
            get {
                return ResourceManager.GetString("Journal_Title", resourceCulture);
            }
        }
        
        public static string Key_Boss {
            get {
                return ResourceManager.GetString("Key_Boss", resourceCulture);
            }
        }
        
        public static string Key_Cover {
            get {
                return ResourceManager.GetString("Key_Cover", resourceCulture);
            }
        }
        
        public static string Key_Down {
            get {
                return ResourceManager.GetString("Key_Down", resourceCulture);
            }
        }
        
        public static string Key_End {
            get {
                return ResourceManager.GetString("Key_End", resourceCulture);
            }
        }
        
        public static string Key_Faster {
            get {
                return ResourceManager.GetString("Key_Faster", resourceCulture);
            }
        }
        
        public static string Key_FullScreen {
            get {
                return ResourceManager.GetString("Key_FullScreen", resourceCulture);
            }
        }
        
        public static string Key_Home {
            get {
                return ResourceManager.GetString("Key_Home", resourceCulture);
            }
        }
        
        public static string Key_Left {
            get {
                return ResourceManager.GetString("Key_Left", resourceCulture);
            }
        }
        
        public static string Key_Mute {
            get {
                return ResourceManager.GetString("Key_Mute", resourceCulture);
            }
        }
        
        public static string Key_NextFile {
            get {
                return ResourceManager.GetString("Key_NextFile", resourceCulture);
            }
        }
        
        public static string Key_NextFrame {
            get {
                return ResourceManager.GetString("Key_NextFrame", resourceCulture);
            }
        }
        
        public static string Key_None {
            get {
                return ResourceManager.GetString("Key_None", resourceCulture);
            }
        }
        
        public static string Key_PageDown {
            get {
                return ResourceManager.GetString("Key_PageDown", resourceCulture);
            }
        }
        
        public static string Key_PageUp {
            get {
                return ResourceManager.GetString("Key_PageUp", resourceCulture);
            }
        }
        
        public static string Key_PlayPause {
            get {
                return ResourceManager.GetString("Key_PlayPause", resourceCulture);
            }
        }
        
        public static string Key_PreviousFile {
            get {
                return ResourceManager.GetString("Key_PreviousFile", resourceCulture);
            }
        }
        
        public static string Key_PreviousFrame {
            get {
                return ResourceManager.GetString("Key_PreviousFrame", resourceCulture);
            }
        }
        
        public static string Key_Right {
            get {
                return ResourceManager.GetString("Key_Right", resourceCulture);
            }
        }
        
        public static string Key_SeekBack {
            get {
                return ResourceManager.GetString("Key_SeekBack", resourceCulture);
            }
        }
        
        public static string Key_SeekForward {
            get {
                return ResourceManager.GetString("Key_SeekForward", resourceCulture);
            }
        }
        
        public static string Key_Separator {
            get {
                return ResourceManager.GetString("Key_Separator", resourceCulture);
            }
        }
        
        public static string Key_Shift {
            get {
                return ResourceManager.GetString("Key_Shift", resourceCulture);
            }
        }
        
        public static string Key_Slower {
            get {
                return ResourceManager.GetString("Key_Slower", resourceCulture);
            }
        }
        
        public static string Key_Snapshot {
            get {
                return ResourceManager.GetString("Key_Snapshot", resourceCulture);
            }
        }
        
        public static string Key_Space {
            get {
                return ResourceManager.GetString("Key_Space", resourceCulture);
            }
        }
        
        public static string Key_Tip {
            get {
                return ResourceManager.GetString("Key_Tip", resourceCulture);
            }
        }
        
        public static string Key_Up {
            get {
                return ResourceManager.GetString("Key_Up", resourceCulture);
            }
        }
        
        public static string Key_VolumeDown {
            get {
                return ResourceManager.GetString("Key_VolumeDown", resourceCulture);
            }
        }
        
        public static string Key_VolumeUp {
            get {
                return ResourceManager.GetString("Key_VolumeUp", resourceCulture);
            }
        }
        
        public static string Library_AlbumCancel {
            get {
                return ResourceManager.GetString("Library_AlbumCancel", resourceCulture);
            }
        }
        
        public static string Library_AlbumCreate {
            get {
                return ResourceManager.GetString("Library_AlbumCreate", resourceCulture);
            }
        }
        
        public static string Library_AlbumDescription {
            get {
                return ResourceManager.GetString("Library_AlbumDescription", resourceCulture);
            }
        }
        
        public static string Library_AlbumEmpty {
            get {
                return ResourceManager.GetString("Library_AlbumEmpty", resourceCulture);
            }
        }
        
        public static string Library_AlbumItem {
            get {
                return ResourceManager.GetString("Library_AlbumItem", resourceCulture);
            }
        }
        
        public static string Library_AlbumName {
            get {
                return ResourceManager.GetString("Library_AlbumName", resourceCulture);
            }
        }
        
        public static string Library_Albums {
            get {
                return ResourceManager.GetString("Library_Albums", resourceCulture);
            }
        }
        
        public static string Library_AlbumsButton {
            get {
                return ResourceManager.GetString("Library_AlbumsButton", resourceCulture);
            }
        }
        
        public static string Library_AlbumsUnreadable {
            get {
                return ResourceManager.GetString("Library_AlbumsUnreadable", resourceCulture);
            }
        }
        
        public static string Library_AllFiles {
            get {
                return ResourceManager.GetString("Library_AllFiles", resourceCulture);
            }
        }
        
        public static string Library_AllFilesDescription {
            get {
                return ResourceManager.GetString("Library_AllFilesDescription", resourceCulture);
            }
        }
        
        public static string Library_AudioCount {
            get {
                return ResourceManager.GetString("Library_AudioCount", resourceCulture);
            }
        }
        
        public static string Library_Camera {
            get {
                return ResourceManager.GetString("Library_Camera", resourceCulture);
            }
        }
        
        public static string Library_CardKind {
            get {
                return ResourceManager.GetString("Library_CardKind", resourceCulture);
            }
        }
        
        public static string Library_ChangeFolder {
            get {
                return ResourceManager.GetString("Library_ChangeFolder", resourceCulture);
            }
        }
        
        public static string Library_Damaged {
            get {
                return ResourceManager.GetString("Library_Damaged", resourceCulture);
            }
        }
        
        public static string Library_Decrypt {
            get {
                return ResourceManager.GetString("Library_Decrypt", resourceCulture);
            }
        }
        
        public static string Library_Decrypted {
            get {
                return ResourceManager.GetString("Library_Decrypted", resourceCulture);
            }
        }
        
        public static string Library_DecryptedMany {
            get {
                return ResourceManager.GetString("Library_DecryptedMany", resourceCulture);
            }
        }
        
        public static string Library_DecryptFailed {
            get {
                return ResourceManager.GetString("Library_DecryptFailed", resourceCulture);
            }
        }
        
        public static string Library_Decrypting {
            get {
                return ResourceManager.GetString("Library_Decrypting", resourceCulture);
            }
        }
        
        public static string Library_DecryptingMany {
            get {
                return ResourceManager.GetString("Library_DecryptingMany", resourceCulture);
            }
        }
        
        public static string Library_DecryptSkipped {
            get {
                return ResourceManager.GetString("Library_DecryptSkipped", resourceCulture);
            }
        }
        
        public static string Library_Delete {
            get {
                return ResourceManager.GetString("Library_Delete", resourceCulture);
            }
        }
        
        public static string Library_Deleted {
            get {
                return ResourceManager.GetString("Library_Deleted", resourceCulture);
            }
        }
        
        public static string Library_DeletedWithError {
            get {
                return ResourceManager.GetString("Library_DeletedWithError", resourceCulture);
            }
        }
        
        public static string Library_DeleteMany {
            get {
                return ResourceManager.GetString("Library_DeleteMany", resourceCulture);
            }
        }
        
        public static string Library_DeleteOne {
            get {
                return ResourceManager.GetString("Library_DeleteOne", resourceCulture);
            }
        }
        
        public static string Library_DeleteText {
            get {
                return ResourceManager.GetString("Library_DeleteText", resourceCulture);
            }
        }
        
        public static string Library_DropHint {
            get {
                return ResourceManager.GetString("Library_DropHint", resourceCulture);
            }
        }
        
        public static string Library_Encrypt {
            get {
                return ResourceManager.GetString("Library_Encrypt", resourceCulture);
            }
        }
        
        public static string Library_ExpiredCard {
            get {
                return ResourceManager.GetString("Library_ExpiredCard", resourceCulture);
            }
        }
        
        public static string Library_FileMenu {
            get {
                return ResourceManager.GetString("Library_FileMenu", resourceCulture);
            }
        }
        
        public static string Library_FilterAll {
            get {
                return ResourceManager.GetString("Library_FilterAll", resourceCulture);
            }
        }
        
        public static string Library_FilterAudio {
            get {
                return ResourceManager.GetString("Library_FilterAudio", resourceCulture);
            }
        }
        
        public static string Library_FilterPhoto {
            get {
                return ResourceManager.GetString("Library_FilterPhoto", resourceCulture);
            }
        }
        
        public static string Library_FilterVideo {
            get {
                return ResourceManager.GetString("Library_FilterVideo", resourceCulture);
            }
        }
        
        public static string Library_FreeText {
            get {
                return ResourceManager.GetString("Library_FreeText", resourceCulture);
            }
        }
        
        public static string Library_FreeTitle {
            get {
                return ResourceManager.GetString("Library_FreeTitle", resourceCulture);
            }
        }
        
        public static string Library_FromFiles {
            get {
                return ResourceManager.GetString("Library_FromFiles", resourceCulture);
            }
        }
        
        public static string Library_FromGallery {
            get {
                return ResourceManager.GetString("Library_FromGallery", resourceCulture);
            }
        }
        
        public static string Library_HelpButton {
            get {
                return ResourceManager.GetString("Library_HelpButton", resourceCulture);
            }
        }
        
        public static string Library_Imported {
            get {
                return ResourceManager.GetString("Library_Imported", resourceCulture);
            }
        }
        
        public static string Library_ImportedWithError {
            get {
                return ResourceManager.GetString("Library_ImportedWithError", resourceCulture);
            }
        }
        
        public static string Library_Lock {
            get {
                return ResourceManager.GetString("Library_Lock", resourceCulture);
            }
        }
        
        public static string Library_MenuButton {
            get {
                return ResourceManager.GetString("Library_MenuButton", resourceCulture);
            }
        }
        
        public static string Library_MoveToAlbum {
            get {
                return ResourceManager.GetString("Library_MoveToAlbum", resourceCulture);
            }
        }
        
        public static string Library_NewAlbum {
            get {
                return ResourceManager.GetString("Library_NewAlbum", resourceCulture);
            }
        }
        
        public static string Library_NoAlbum {
            get {
                return ResourceManager.GetString("Library_NoAlbum", resourceCulture);
            }
        }
        
        public static string Library_NoMatches {
            get {
                return ResourceManager.GetString("Library_NoMatches", resourceCulture);
            }
        }
        
        public static string Library_PhotoBadge {
            get {
                return ResourceManager.GetString("Library_PhotoBadge", resourceCulture);
            }
        }
        
        public static string Library_PhotosMany {
            get {
                return ResourceManager.GetString("Library_PhotosMany", resourceCulture);
            }
        }
        
        public static string Library_PhotosOne {
            get {
                return ResourceManager.GetString("Library_PhotosOne", resourceCulture);
            }
        }
        
        public static string Library_Search {
            get {
                return ResourceManager.GetString("Library_Search", resourceCulture);
            }
        }
        
        public static string Library_SecondPassword {
            get {
                return ResourceManager.GetString("Library_SecondPassword", resourceCulture);
            }
        }
        
        public static string Library_Select {
            get {
                return ResourceManager.GetString("Library_Select", resourceCulture);
            }
        }
        
        public static string Library_SelectAll {
            get {
                return ResourceManager.GetString("Library_SelectAll", resourceCulture);
            }
        }
        
        public static string Library_Selected {
            get {
                return ResourceManager.GetString("Library_Selected", resourceCulture);
            }
        }
        
        public static string Library_SelectedCard {
            get {
                return ResourceManager.GetString("Library_SelectedCard", resourceCulture);
            }
        }
        
        public static string Library_SelectedMark {
            get {
                return ResourceManager.GetString("Library_SelectedMark", resourceCulture);
            }
        }
        
        public static string Library_SelectNone {
            get {
                return ResourceManager.GetString("Library_SelectNone", resourceCulture);
            }
        }
        
        public static string Library_SettingsButton {
            get {
                return ResourceManager.GetString("Library_SettingsButton", resourceCulture);
            }
        }
        
        public static string Library_Share {
            get {
                return ResourceManager.GetString("Library_Share", resourceCulture);
            }
        }
        
        public static string Library_Sort {
            get {
                return ResourceManager.GetString("Library_Sort", resourceCulture);
            }
        }
        
        public static string Library_SortDuration {
            get {
                return ResourceManager.GetString("Library_SortDuration", resourceCulture);
            }
        }
        
        public static string Library_SortName {
            get {
                return ResourceManager.GetString("Library_SortName", resourceCulture);
            }
        }
        
        public static string Library_SortNewest {
            get {
                return ResourceManager.GetString("Library_SortNewest", resourceCulture);
            }
        }
        
        public static string Library_SortSize {
            get {
                return ResourceManager.GetString("Library_SortSize", resourceCulture);
            }
        }
        
        public static string Library_Title {
            get {
                return ResourceManager.GetString("Library_Title", resourceCulture);
            }
        }
        
        public static string Library_Today {
            get {
                return ResourceManager.GetString("Library_Today", resourceCulture);
            }
        }
        
        public static string Library_VideosMany {
            get {
                return ResourceManager.GetString("Library_VideosMany", resourceCulture);
            }
        }
        
        public static string Library_VideosOne {
            get {
                return ResourceManager.GetString("Library_VideosOne", resourceCulture);
            }
        }
        
        public static string Library_Yesterday {
            get {
                return ResourceManager.GetString("Library_Yesterday", resourceCulture);
            }
        }
        
        public static string Media_Expired {
            get {
                return ResourceManager.GetString("Media_Expired", resourceCulture);
            }
        }
        
        public static string Media_NoDecrypt {
            get {
                return ResourceManager.GetString("Media_NoDecrypt", resourceCulture);
            }
        }
        
        public static string Onboarding_Camera {
            get {
                return ResourceManager.GetString("Onboarding_Camera", resourceCulture);
            }
        }
        
        public static string Onboarding_Done {
            get {
                return ResourceManager.GetString("Onboarding_Done", resourceCulture);
            }
        }
        
        public static string Onboarding_EncryptText {
            get {
                return ResourceManager.GetString("Onboarding_EncryptText", resourceCulture);
            }
        }
        
        public static string Onboarding_EncryptTitle {
            get {
                return ResourceManager.GetString("Onboarding_EncryptTitle", resourceCulture);
            }
        }
        
        public static string Onboarding_LockDesktop {
            get {
                return ResourceManager.GetString("Onboarding_LockDesktop", resourceCulture);
            }
        }
        
        public static string Onboarding_LockText {
            get {
                return ResourceManager.GetString("Onboarding_LockText", resourceCulture);
            }
        }
        
        public static string Onboarding_LockTitle {
            get {
                return ResourceManager.GetString("Onboarding_LockTitle", resourceCulture);
            }
        }
        
        public static string Onboarding_Next {
            get {
                return ResourceManager.GetString("Onboarding_Next", resourceCulture);
            }
        }
        
        public static string Onboarding_Open {
            get {
                return ResourceManager.GetString("Onboarding_Open", resourceCulture);
            }
        }
        
        public static string Onboarding_PasswordText {
            get {
                return ResourceManager.GetString("Onboarding_PasswordText", resourceCulture);
            }
        }
        
        public static string Onboarding_PasswordTitle {
            get {
                return ResourceManager.GetString("Onboarding_PasswordTitle", resourceCulture);
            }
        }
        
        public static string Onboarding_ShareText {
            get {
                return ResourceManager.GetString("Onboarding_ShareText", resourceCulture);
            }
        }
        
        public static string Onboarding_ShareTitle {
            get {
                return ResourceManager.GetString("Onboarding_ShareTitle", resourceCulture);
            }
        }
        
        public static string Onboarding_Skip {
            get {
                return ResourceManager.GetString("Onboarding_Skip", resourceCulture);
            }
        }
        
        public static string Onboarding_Start {
            get {
                return ResourceManager.GetString("Onboarding_Start", resourceCulture);
            }
        }
        
        public static string Onboarding_ViewOther {
            get {
                return ResourceManager.GetString("Onboarding_ViewOther", resourceCulture);
            }
        }
        
        public static string Onboarding_ViewPhone {
            get {
                return ResourceManager.GetString("Onboarding_ViewPhone", resourceCulture);
            }
        }
        
        public static string Onboarding_ViewTitle {
            get {
                return ResourceManager.GetString("Onboarding_ViewTitle", resourceCulture);
            }
        }
        
        public static string Open_Busy {
            get {
                return ResourceManager.GetString("Open_Busy", resourceCulture);
            }
        }
        
        public static string Open_DefaultName {
            get {
                return ResourceManager.GetString("Open_DefaultName", resourceCulture);
            }
        }
        
        public static string Open_Failed {
            get {
                return ResourceManager.GetString("Open_Failed", resourceCulture);
            }
        }
        
        public static string Open_Library {
            get {
                return ResourceManager.GetString("Open_Library", resourceCulture);
            }
        }
        
        public static string Open_NotIxvalio {
            get {
                return ResourceManager.GetString("Open_NotIxvalio", resourceCulture);
            }
        }
        
        public static string Open_Open {
            get {
                return ResourceManager.GetString("Open_Open", resourceCulture);
            }
        }
        
        public static string Open_Title {
            get {
                return ResourceManager.GetString("Open_Title", resourceCulture);
            }
        }
        
        public static string Open_Wrong {
            get {
                return ResourceManager.GetString("Open_Wrong", resourceCulture);
            }
        }
        
        public static string Player_Back {
            get {
                return ResourceManager.GetString("Player_Back", resourceCulture);
            }
        }
        
        public static string Player_Cancel {
            get {
                return ResourceManager.GetString("Player_Cancel", resourceCulture);
            }
        }
        
        public static string Player_CannotPlay {
            get {
                return ResourceManager.GetString("Player_CannotPlay", resourceCulture);
            }
        }
        
        public static string Player_Cover {
            get {
                return ResourceManager.GetString("Player_Cover", resourceCulture);
            }
        }
        
        public static string Player_CoverSet {
            get {
                return ResourceManager.GetString("Player_CoverSet", resourceCulture);
            }
        }
        
        public static string Player_ExitFullScreen {
            get {
                return ResourceManager.GetString("Player_ExitFullScreen", resourceCulture);
            }
        }
        
        public static string Player_FullScreen {
            get {
                return ResourceManager.GetString("Player_FullScreen", resourceCulture);
            }
        }
        
        public static string Player_Mute {
            get {
                return ResourceManager.GetString("Player_Mute", resourceCulture);
            }
        }
        
        public static string Player_NextFile {
            get {
                return ResourceManager.GetString("Player_NextFile", resourceCulture);
            }
        }
        
        public static string Player_NextFrame {
            get {
                return ResourceManager.GetString("Player_NextFrame", resourceCulture);
            }
        }
        
        public static string Player_Pause {
            get {
                return ResourceManager.GetString("Player_Pause", resourceCulture);
            }
        }
        
        public static string Player_Play {
            get {
                return ResourceManager.GetString("Player_Play", resourceCulture);
            }
        }
        
        public static string Player_Position {
            get {
                return ResourceManager.GetString("Player_Position", resourceCulture);
            }
        }
        
        public static string Player_PrevFrame {
            get {
                return ResourceManager.GetString("Player_PrevFrame", resourceCulture);
            }
        }
        
        public static string Player_PreviousFile {
            get {
                return ResourceManager.GetString("Player_PreviousFile", resourceCulture);
            }
        }
        
        public static string Player_SeekBack {
            get {
                return ResourceManager.GetString("Player_SeekBack", resourceCulture);
            }
        }
        
        public static string Player_SeekForward {
            get {
                return ResourceManager.GetString("Player_SeekForward", resourceCulture);
            }
        }
        
        public static string Player_Snapshot {
            get {
                return ResourceManager.GetString("Player_Snapshot", resourceCulture);
            }
        }
        
        public static string Player_SnapshotFailed {
            get {
                return ResourceManager.GetString("Player_SnapshotFailed", resourceCulture);
            }
        }
        
        public static string Player_SnapshotSaved {
            get {
                return ResourceManager.GetString("Player_SnapshotSaved", resourceCulture);
            }
        }
        
        public static string Player_Speed {
            get {
                return ResourceManager.GetString("Player_Speed", resourceCulture);
            }
        }
        
        public static string Player_SpeedTitle {
            get {
                return ResourceManager.GetString("Player_SpeedTitle", resourceCulture);
            }
        }
        
        public static string Player_SpeedValue {
            get {
                return ResourceManager.GetString("Player_SpeedValue", resourceCulture);
            }
        }
        
        public static string Player_Unmute {
            get {
                return ResourceManager.GetString("Player_Unmute", resourceCulture);
            }
        }
        
        public static string Player_Volume {
            get {
                return ResourceManager.GetString("Player_Volume", resourceCulture);
            }
        }
        
        public static string Purchase_Buy {
            get {
                return ResourceManager.GetString("Purchase_Buy", resourceCulture);
            }
        }
        
        public static string Purchase_Done {
            get {
                return ResourceManager.GetString("Purchase_Done", resourceCulture);
            }
        }
        
        public static string Purchase_EnterKey {
            get {
                return ResourceManager.GetString("Purchase_EnterKey", resourceCulture);
            }
        }
        
        public static string Purchase_KeyExpired {
            get {
                return ResourceManager.GetString("Purchase_KeyExpired", resourceCulture);
            }
        }
        
        public static string Purchase_KeyInvalid {
            get {
                return ResourceManager.GetString("Purchase_KeyInvalid", resourceCulture);
            }
        }
        
        public static string Purchase_KeyPrompt {
            get {
                return ResourceManager.GetString("Purchase_KeyPrompt", resourceCulture);
            }
        }
        
        public static string Purchase_Note {
            get {
                return ResourceManager.GetString("Purchase_Note", resourceCulture);
            }
        }
        
        public static string Purchase_NoteWebsite {
            get {
                return ResourceManager.GetString("Purchase_NoteWebsite", resourceCulture);
            }
        }
        
        public static string Purchase_NothingToRestore {
            get {
                return ResourceManager.GetString("Purchase_NothingToRestore", resourceCulture);
            }
        }
        
        public static string Purchase_OpenByHand {
            get {
                return ResourceManager.GetString("Purchase_OpenByHand", resourceCulture);
            }
        }
        
        public static string Purchase_Owned {
            get {
                return ResourceManager.GetString("Purchase_Owned", resourceCulture);
            }
        }
        
        public static string Purchase_Pending {
            get {
                return ResourceManager.GetString("Purchase_Pending", resourceCulture);
            }
        }
        
        public static string Purchase_PlanLifetime {
            get {
                return ResourceManager.GetString("Purchase_PlanLifetime", resourceCulture);
            }
        }
        
        public static string Purchase_PlanMonth {
            get {
                return ResourceManager.GetString("Purchase_PlanMonth", resourceCulture);
            }
        }
        
        public static string Purchase_PlanPrice {
            get {
                return ResourceManager.GetString("Purchase_PlanPrice", resourceCulture);
            }
        }
        
        public static string Purchase_PlanYear {
            get {
                return ResourceManager.GetString("Purchase_PlanYear", resourceCulture);
            }
        }
        
        public static string Purchase_PrivacyLink {
            get {
                return ResourceManager.GetString("Purchase_PrivacyLink", resourceCulture);
            }
        }
        
        public static string Purchase_Restore {
            get {
                return ResourceManager.GetString("Purchase_Restore", resourceCulture);
            }
        }
        
        public static string Purchase_Restored {
            get {
                return ResourceManager.GetString("Purchase_Restored", resourceCulture);
            }
        }
        
        public static string Purchase_Terms {
            get {
                return ResourceManager.GetString("Purchase_Terms", resourceCulture);
            }
        }
        
        public static string Purchase_TermsLink {
            get {
                return ResourceManager.GetString("Purchase_TermsLink", resourceCulture);
            }
        }
        
        public static string Purchase_TermsWebsite {
            get {
                return ResourceManager.GetString("Purchase_TermsWebsite", resourceCulture);
            }
        }
        
        public static string Purchase_Title {
            get {
                return ResourceManager.GetString("Purchase_Title", resourceCulture);
            }
        }
        
        public static string Purchase_Unavailable {
            get {
                return ResourceManager.GetString("Purchase_Unavailable", resourceCulture);
            }
        }
        
        public static string Second_Unhide {
            get {
                return ResourceManager.GetString("Second_Unhide", resourceCulture);
            }
        }
        
        public static string Settings_AutoLock {
            get {
                return ResourceManager.GetString("Settings_AutoLock", resourceCulture);
            }
        }
        
        public static string Settings_AutoNext {
            get {
                return ResourceManager.GetString("Settings_AutoNext", resourceCulture);
            }
        }
        
        public static string Settings_Camera {
            get {
                return ResourceManager.GetString("Settings_Camera", resourceCulture);
            }
        }
        
        public static string Settings_CameraCodec {
            get {
                return ResourceManager.GetString("Settings_CameraCodec", resourceCulture);
            }
        }
        
        public static string Settings_CameraNote {
            get {
                return ResourceManager.GetString("Settings_CameraNote", resourceCulture);
            }
        }
        
        public static string Settings_CameraQuality {
            get {
                return ResourceManager.GetString("Settings_CameraQuality", resourceCulture);
            }
        }
        
        public static string Settings_CodecH264 {
            get {
                return ResourceManager.GetString("Settings_CodecH264", resourceCulture);
            }
        }
        
        public static string Settings_CodecHevc {
            get {
                return ResourceManager.GetString("Settings_CodecHevc", resourceCulture);
            }
        }
        
        public static string Settings_Keys {
            get {
                return ResourceManager.GetString("Settings_Keys", resourceCulture);
            }
        }
        
        public static string Settings_KeysNote {
            get {
                return ResourceManager.GetString("Settings_KeysNote", resourceCulture);
            }
        }
        
        public static string Settings_LockNote {
            get {
                return ResourceManager.GetString("Settings_LockNote", resourceCulture);
            }
        }
        
        public static string Settings_LockOnHide {
            get {
                return ResourceManager.GetString("Settings_LockOnHide", resourceCulture);
            }
        }
        
        public static string Settings_LockOnMinimize {
            get {
                return ResourceManager.GetString("Settings_LockOnMinimize", resourceCulture);
            }
        }
        
        public static string Settings_Minutes {
            get {
                return ResourceManager.GetString("Settings_Minutes", resourceCulture);
            }
        }
        
        public static string Settings_Never {
            get {
                return ResourceManager.GetString("Settings_Never", resourceCulture);
            }
        }
        
        public static string Settings_Playback {
            get {
                return ResourceManager.GetString("Settings_Playback", resourceCulture);
            }
        }
        
        public static string Settings_PressKey {
            get {
                return ResourceManager.GetString("Settings_PressKey", resourceCulture);
            }
        }
        
        public static string Settings_Privacy {
            get {
                return ResourceManager.GetString("Settings_Privacy", resourceCulture);
            }
        }
        
        public static string Settings_QualityEconomy {
            get {
                return ResourceManager.GetString("Settings_QualityEconomy", resourceCulture);
            }
        }
        
        public static string Settings_QualityHigh {
            get {
                return ResourceManager.GetString("Settings_QualityHigh", resourceCulture);
            }
        }
        
        public static string Settings_QualityStandard {
            get {
                return ResourceManager.GetString("Settings_QualityStandard", resourceCulture);
            }
        }
        
        public static string Settings_ResetKeys {
            get {
                return ResourceManager.GetString("Settings_ResetKeys", resourceCulture);
            }
        }
        
        public static string Settings_Seconds {
            get {
                return ResourceManager.GetString("Settings_Seconds", resourceCulture);
            }
        }
        
        public static string Settings_SeekStep {
            get {
                return ResourceManager.GetString("Settings_SeekStep", resourceCulture);
            }
        }
        
        public static string Settings_SendReports {
            get {
                return ResourceManager.GetString("Settings_SendReports", resourceCulture);
            }
        }
        
        public static string Settings_SendReportsNote {
            get {
                return ResourceManager.GetString("Settings_SendReportsNote", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string Share_Create {
            get {
                return ResourceManager.GetString("Share_Create", resourceCulture);
            }
        }
        
        public static string Share_Done {
            get {
                return ResourceManager.GetString("Share_Done", resourceCulture);
            }
        }
        
        public static string Share_Expires {
            get {
                return ResourceManager.GetString("Share_Expires", resourceCulture);
            }
        }
        
        public static string Share_ExpiresNote {
            get {
                return ResourceManager.GetString("Share_ExpiresNote", resourceCulture);
            }
        }
        
        public static string Share_Failed {
            get {
                return ResourceManager.GetString("Share_Failed", resourceCulture);
            }
        }
        
        public static string Share_Hint {
            get {
                return ResourceManager.GetString("Share_Hint", resourceCulture);
            }
        }
        
        public static string Share_Password {
            get {
                return ResourceManager.GetString("Share_Password", resourceCulture);
            }
        }
        
        public static string Share_Saved {
            get {
                return ResourceManager.GetString("Share_Saved", resourceCulture);
            }
        }
        
        public static string Share_Text {
            get {
                return ResourceManager.GetString("Share_Text", resourceCulture);
            }
        }
        
        public static string Share_Title {
            get {
                return ResourceManager.GetString("Share_Title", resourceCulture);
            }
        }
        
        public static string Size_GB {
            get {
                return ResourceManager.GetString("Size_GB", resourceCulture);
            }
        }
        
        public static string Size_KB {
            get {
                return ResourceManager.GetString("Size_KB", resourceCulture);
            }
        }
        
        public static string Size_MB {
            get {
                return ResourceManager.GetString("Size_MB", resourceCulture);
            }
        }
        
        public static string Splash_Brand {
            get {
                return ResourceManager.GetString("Splash_Brand", resourceCulture);
            }
        }
        
        public static string Splash_Version {
            get {
                return ResourceManager.GetString("Splash_Version", resourceCulture);
            }
        }
        
        public static string Unlock_Biometric {
            get {
                return ResourceManager.GetString("Unlock_Biometric", resourceCulture);
            }
        }
        
        public static string Unlock_BiometricRemember {
            get {
                return ResourceManager.GetString("Unlock_BiometricRemember", resourceCulture);
            }
        }
        
        public static string Unlock_Cancel {
            get {
                return ResourceManager.GetString("Unlock_Cancel", resourceCulture);
            }
        }
        
        public static string Unlock_Create {
            get {
                return ResourceManager.GetString("Unlock_Create", resourceCulture);
            }
        }
        
        public static string Unlock_CreateText {
            get {
                return ResourceManager.GetString("Unlock_CreateText", resourceCulture);
            }
        }
        
        public static string Unlock_CreateTitle {
            get {
                return ResourceManager.GetString("Unlock_CreateTitle", resourceCulture);
            }
        }
        
        public static string Unlock_Empty {
            get {
                return ResourceManager.GetString("Unlock_Empty", resourceCulture);
            }
        }
        
        public static string Unlock_EnrollmentChanged {
            get {
                return ResourceManager.GetString("Unlock_EnrollmentChanged", resourceCulture);
            }
        }
        
        public static string Unlock_FaceId {
            get {
                return ResourceManager.GetString("Unlock_FaceId", resourceCulture);
            }
        }
        
        public static string Unlock_FaceIdRemember {
            get {
                return ResourceManager.GetString("Unlock_FaceIdRemember", resourceCulture);
            }
        }
        
        public static string Unlock_Generate {
            get {
                return ResourceManager.GetString("Unlock_Generate", resourceCulture);
            }
        }
        
        public static string Unlock_Hello {
            get {
                return ResourceManager.GetString("Unlock_Hello", resourceCulture);
            }
        }
        
        public static string Unlock_HelloPrompt {
            get {
                return ResourceManager.GetString("Unlock_HelloPrompt", resourceCulture);
            }
        }
        
        public static string Unlock_HelloRemember {
            get {
                return ResourceManager.GetString("Unlock_HelloRemember", resourceCulture);
            }
        }
        
        public static string Unlock_Hint {
            get {
                return ResourceManager.GetString("Unlock_Hint", resourceCulture);
            }
        }
        
        public static string Unlock_HintLabel {
            get {
                return ResourceManager.GetString("Unlock_HintLabel", resourceCulture);
            }
        }
        
        public static string Unlock_HintNote {
            get {
                return ResourceManager.GetString("Unlock_HintNote", resourceCulture);
            }
        }
        
        public static string Unlock_InMemory {
            get {
                return ResourceManager.GetString("Unlock_InMemory", resourceCulture);
            }
        }
        
        public static string Unlock_Mismatch {
            get {
                return ResourceManager.GetString("Unlock_Mismatch", resourceCulture);
            }
        }
        
        public static string Unlock_OpenFile {
            get {
                return ResourceManager.GetString("Unlock_OpenFile", resourceCulture);
            }
        }
        
        public static string Unlock_OtherPasswords {
            get {
                return ResourceManager.GetString("Unlock_OtherPasswords", resourceCulture);
            }
        }
        
        public static string Unlock_Password {
            get {
                return ResourceManager.GetString("Unlock_Password", resourceCulture);
            }
        }
        
        public static string Unlock_RememberFailed {
            get {
                return ResourceManager.GetString("Unlock_RememberFailed", resourceCulture);
            }
        }
        
        public static string Unlock_RememberFailedTitle {
            get {
                return ResourceManager.GetString("Unlock_RememberFailedTitle", resourceCulture);
            }
        }
        
        public static string Unlock_Repeat {
            get {
                return ResourceManager.GetString("Unlock_Repeat", resourceCulture);
            }
        }
        
        public static string Unlock_RepeatText {
            get {
                return ResourceManager.GetString("Unlock_RepeatText", resourceCulture);
            }
        }
        
        public static string Unlock_SecondText {
            get {
                return ResourceManager.GetString("Unlock_SecondText", resourceCulture);
            }
        }
        
        public static string Unlock_SecondTitle {
            get {
                return ResourceManager.GetString("Unlock_SecondTitle", resourceCulture);
            }
        }
        
        public static string Unlock_ShowNames {
            get {
                return ResourceManager.GetString("Unlock_ShowNames", resourceCulture);
            }
        }
        
        public static string Unlock_StrengthGood {
            get {
                return ResourceManager.GetString("Unlock_StrengthGood", resourceCulture);
            }
        }
        
        public static string Unlock_StrengthMedium {
            get {
                return ResourceManager.GetString("Unlock_StrengthMedium", resourceCulture);
            }
        }
        
        public static string Unlock_StrengthWeak {
            get {
                return ResourceManager.GetString("Unlock_StrengthWeak", resourceCulture);
            }
        }
        
        public static string Unlock_Text {
            get {
                return ResourceManager.GetString("Unlock_Text", resourceCulture);
            }
        }
        
        public static string Unlock_Title {
            get {
                return ResourceManager.GetString("Unlock_Title", resourceCulture);
            }
        }
        
        public static string Unlock_TouchId {
            get {
                return ResourceManager.GetString("Unlock_TouchId", resourceCulture);
            }
        }
        
        public static string Unlock_TouchIdRemember {
            get {
                return ResourceManager.GetString("Unlock_TouchIdRemember", resourceCulture);
            }
        }
        
        public static string Unlock_TypePassword {
            get {
                return ResourceManager.GetString("Unlock_TypePassword", resourceCulture);
            }
        }
        
        public static string Unlock_Unlock {
            get {
                return ResourceManager.GetString("Unlock_Unlock", resourceCulture);
            }
        }
        
        public static string Unlock_Unreadable {
            get {
                return ResourceManager.GetString("Unlock_Unreadable", resourceCulture);
            }
        }
        
        public static string Unlock_UnreadableOrWrong {
            get {
                return ResourceManager.GetString("Unlock_UnreadableOrWrong", resourceCulture);
            }
        }
        
        public static string Unlock_Untied {
            get {
                return ResourceManager.GetString("Unlock_Untied", resourceCulture);
            }
        }
        
        public static string Unlock_Wrong {
            get {
                return ResourceManager.GetString("Unlock_Wrong", resourceCulture);
            }
        }
    }
}
