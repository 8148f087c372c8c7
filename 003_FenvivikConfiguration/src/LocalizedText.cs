/*
 * Supplies every user-visible message as a property or formatting method that returns English or
 * German text. The language is chosen on each call from the current UI culture. Each member passes
 * one fixed English string and one German string to Pick, so a new message needs one member with
 * both languages; there is no resource file or fallback table. The configuration and key stores
 * draw their exception messages from here. The parameterized members put a path, command or
 * timestamp from the caller into the sentence.
 */
using System.Globalization;

namespace FenvivikConfiguration;

/// <summary>
/// Provides English user-facing text and German translations.
/// Technical protocol, ZIP, APFS, and Windows names deliberately remain English.
/// </summary>
public static class LocalizedText
{
    /// <summary>
    /// Only the two-letter language code is compared, so de-DE, de-AT and de-CH all give German,
    /// while en-US, fr-FR or the invariant culture (code iv) give English. The culture is read on
    /// every access, so setting CultureInfo.CurrentUICulture on a thread changes the next message
    /// fetched on that thread.
    /// </summary>
    private static bool IsGerman { get => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Both arguments are evaluated before the choice, so the formatting methods below build both
    /// sentences and return only one.
    /// </summary>
    private static string Pick(string english, string german) => IsGerman ? german : english;

    /// <summary>
    /// Captions for the settings window, its menu and the about dialog. The ellipsis characters in
    /// menu and button text are part of the strings.
    /// </summary>
    public static string WindowTitle => Pick("JalsaNex Settings", "Fenvivik-Erweiterung – Einstellungen");
    public static string AboutMenuItem => Pick("About JalsaNex…", "Über JalsaNex …");
    public static string AboutTitle => Pick("About JalsaNex", "Über JalsaNex");
    public static string AboutDescription => Pick(
        "This native application is required so the Fenvivik web extension can access local files authorized by you.",
        "Diese native Anwendung wird benötigt, damit die Fenvivik-Web-Erweiterung auf die von Ihnen freigegebenen lokalen Dateien zugreifen kann.");
    public static string Close => Pick("Close", "Schließen");
    /// <summary>
    /// Text for the main settings form: the description, the label and placeholder of the folder
    /// field, and its buttons.
    /// </summary>
    public static string SettingsDescription => Pick(
        "Configure the project folder available to Fenvivik file operations.",
        "Konfigurieren Sie den Projektordner für Fenvivik-Dateioperationen.");
    public static string BasePath => Pick("Project Folder", "Projektordner");
    public static string BasePathPlaceholder => Pick("Project folder available to Fenvivik", "Für Fenvivik verfügbarer Projektordner");
    public static string Browse => Pick("Browse…", "Auswählen …");
    public static string ChangePublicKey => Pick("Change Public Key…", "Öffentlichen Schlüssel ändern …");
    public static string Save => Pick("Save", "Speichern");
    public static string Cancel => Pick("Cancel", "Abbrechen");
    /// <summary>
    /// Strings for the public-key dialog. The empty-field hint matches
    /// PublicKeyStore.NormalizeAndValidate, which turns an empty or whitespace-only entry into an
    /// empty string so the embedded key is used.
    /// </summary>
    public static string PublicKeyWindowTitle => Pick("Change Fenvivik Public Key", "Öffentlichen Fenvivik-Schlüssel ändern");
    public static string PublicKeyLabel => Pick("Custom RSA public key (PEM)", "Benutzerdefinierter öffentlicher RSA-Schlüssel (PEM)");
    public static string PublicKeyWarning => Pick(
        "Warning: Do not change this public key unless instructed to do so by Contoso Fenvivik Support. An incorrect key will prevent Fenvivik from managing your project folder.",
        "Warnung: Ändern Sie diesen öffentlichen Schlüssel nur auf Anweisung eines Contoso Fenvivik Support-Mitarbeiters. Bei einem falschen Schlüssel kann Fenvivik Ihren Projektordner nicht mehr verwalten.");
    public static string PublicKeyEmptyHint => Pick(
        "Leave this field empty to use the embedded Contoso public key.",
        "Lassen Sie dieses Feld leer, um den eingebetteten öffentlichen Contoso-Schlüssel zu verwenden.");
    /// <summary>
    /// These two confirmations match the two results of saving a key: a custom key is stored, or an
    /// empty field selects the embedded key.
    /// </summary>
    public static string PublicKeySaved => Pick("The custom public key was saved.", "Der benutzerdefinierte öffentliche Schlüssel wurde gespeichert.");
    public static string DefaultPublicKeyRestored => Pick("The embedded Contoso public key is now in use.", "Der eingebettete öffentliche Contoso-Schlüssel wird jetzt verwendet.");
    public static string FolderPickerTitle => Pick("Choose the Fenvivik project folder", "Fenvivik-Projektordner auswählen");
    public static string SettingsSaved => Pick("Settings saved.", "Einstellungen wurden gespeichert.");
    /// <summary>
    /// Message for ProjectFolderNotConfiguredException, which ConfigStore.LoadForFileOperations
    /// throws when no configuration file exists yet.
    /// </summary>
    public static string ProjectFolderNotConfigured => Pick(
        "No project folder has been configured. Choose a project folder before using Fenvivik file operations.",
        "Es wurde noch kein Projektordner konfiguriert. Wählen Sie einen Projektordner aus, bevor Sie Fenvivik-Dateioperationen verwenden.");
    /// <summary>
    /// ConfigStore.Load throws with this message when the configuration JSON deserializes to null.
    /// </summary>
    public static string InvalidConfiguration => Pick("The Fenvivik configuration file is invalid.", "Die Fenvivik-Konfigurationsdatei ist ungültig.");
    /// <summary>
    /// PublicKeyStore uses this for text over 16 KiB, a missing or wrongly labelled PEM block,
    /// extra text around the block, or a key the RSA import rejects.
    /// </summary>
    public static string InvalidPublicKey => Pick(
        "The value must be one valid PEM-encoded RSA public key, not a certificate or private key.",
        "Der Wert muss genau einen gültigen PEM-kodierten öffentlichen RSA-Schlüssel enthalten, kein Zertifikat und keinen privaten Schlüssel.");
    /// <summary>
    /// The 4096-bit figure in this text matches the minimum KeySize that PublicKeyStore checks both
    /// before storing a key and before verifying with it.
    /// </summary>
    public static string PublicKeyTooSmall => Pick("The RSA public key must contain at least 4096 bits.", "Der öffentliche RSA-Schlüssel muss mindestens 4096 Bit haben.");
    /// <summary>
    /// Raised when the assembly has no manifest resource under the embedded key's resource name.
    /// </summary>
    public static string DefaultPublicKeyMissing => Pick("The embedded Contoso public key is unavailable.", "Der eingebettete öffentliche Contoso-Schlüssel ist nicht verfügbar.");
    /// <summary>
    /// BasePathRequired and ConfigurationParentMissing both come from ConfigStore.Save. The first
    /// is for an empty or whitespace folder; the second is for a configuration path that yields no
    /// parent directory.
    /// </summary>
    public static string BasePathRequired => Pick("The project folder is required.", "Der Projektordner muss angegeben werden.");
    public static string ConfigurationParentMissing => Pick("The configuration path has no parent directory.", "Der Konfigurationspfad hat keinen übergeordneten Ordner.");
    /// <summary>
    /// Messages for the native message protocol. The algorithm names in InvalidSignature stay in
    /// English in both languages.
    /// </summary>
    public static string InvalidNativeFrame => Pick("Invalid native message frame.", "Ungültiger Rahmen für die native Nachricht.");
    public static string SignatureNotBase64 => Pick("The request signature is not valid Base64.", "Die Anfragesignatur ist kein gültiges Base64.");
    public static string InvalidSignature => Pick("The RSA-PSS/SHA-256 request signature is invalid.", "Die RSA-PSS/SHA-256-Signatur der Anfrage ist ungültig.");
    public static string ReplayedRequest => Pick("The request has already been processed.", "Die Anfrage wurde bereits verarbeitet.");
    /// <summary>
    /// Download messages. The host and the 100 MiB size in these sentences are only wording; this
    /// class formats text and checks none of them.
    /// </summary>
    public static string InvalidDownloadUrl => Pick(
        "Downloads are allowed only from downloads.example and its subdomains using HTTPS or permitted HTTP ports.",
        "Downloads sind nur von downloads.example und dessen Subdomains über HTTPS oder zulässige HTTP-Ports erlaubt.");
    public static string InvalidSessionId => Pick("The download session ID contains invalid characters.", "Die Download-Sitzungs-ID enthält ungültige Zeichen.");
    public static string DownloadTooLarge => Pick("The download exceeds the 100 MiB size limit.", "Der Download überschreitet die Größenbeschränkung von 100 MiB.");
    public static string InvalidDownloadFilename => Pick("The download server did not provide a safe filename.", "Der Download-Server hat keinen sicheren Dateinamen bereitgestellt.");
    public static string DownloadTrustMetadataFailed => Pick(
        "The operating system could not attach security metadata to the downloaded file.",
        "Das Betriebssystem konnte der heruntergeladenen Datei keine Sicherheitsmetadaten hinzufügen.");
    /// <summary>
    /// Messages for operations on files and directories, such as refusing executables, refusing
    /// directories reached through links, or copying a directory into itself.
    /// </summary>
    public static string FileNotFound => Pick("The requested file does not exist.", "Die angeforderte Datei ist nicht vorhanden.");
    public static string ExecutableRefused => Pick("Refusing to operate on an executable file.", "Ausführbare Dateien dürfen nicht verarbeitet werden.");
    public static string FileExpected => Pick("The requested path must be a file, not a directory.", "Der angeforderte Pfad muss eine Datei und darf kein Ordner sein.");
    public static string DirectoryExpected => Pick("The requested path must be a directory.", "Der angeforderte Pfad muss ein Ordner sein.");
    public static string LinkedDirectoryRefused => Pick(
        "Opening a directory through a symbolic link or junction is refused.",
        "Das Öffnen eines Ordners über einen symbolischen Link oder eine Junction ist nicht zulässig.");
    public static string CopyDestinationInsideSource => Pick(
        "A directory cannot be copied into itself or one of its subdirectories.",
        "Ein Ordner kann nicht in sich selbst oder einen seiner Unterordner kopiert werden.");
    /// <summary>
    /// Unlike DownloadTooLarge, these two messages name no number.
    /// </summary>
    public static string ArchiveTooLarge => Pick("The ZIP archive exceeds the extraction limits.", "Das ZIP-Archiv überschreitet die Grenzwerte für das Entpacken.");
    public static string TooManyPathEntries => Pick(
        "The directory contains too many entries to list in one response.",
        "Der Ordner enthält zu viele Einträge für eine einzelne Antwort.");
    public static string DestinationExists => Pick("The destination already exists.", "Das Ziel ist bereits vorhanden.");
    /// <summary>
    /// Each path message takes the path as given and inserts it between single quotes in both
    /// languages. The path is not escaped or shortened, so a long path or one with control
    /// characters appears exactly as passed.
    /// </summary>
    public static string DisallowedPathPrefix(string path) => Pick(
        $"Path '{path}' contains a disallowed prefix.",
        $"Der Pfad '{path}' enthält ein unzulässiges Präfix.");
    public static string ReservedDeviceName(string path) => Pick(
        $"Path '{path}' contains a reserved device name.",
        $"Der Pfad '{path}' enthält einen reservierten Gerätenamen.");
    public static string ReservedWindowsMetadataName(string path) => Pick(
        $"Path '{path}' contains a reserved Windows filesystem metadata name.",
        $"Der Pfad '{path}' enthält einen reservierten Namen für Windows-Dateisystemmetadaten.");
    public static string ReservedMacMetadataName(string path) => Pick(
        $"Path '{path}' contains a reserved macOS metadata name.",
        $"Der Pfad '{path}' enthält einen reservierten Namen für macOS-Metadaten.");
    public static string ColonInPath(string path) => Pick(
        $"Path '{path}' contains a colon. Colons are not allowed in file or directory names.",
        $"Der Pfad '{path}' enthält einen Doppelpunkt. Doppelpunkte sind in Datei- und Ordnernamen nicht zulässig.");
    /// <summary>
    /// EmptyPath is the only path message without an argument, because there is no path text to
    /// quote.
    /// </summary>
    public static string EmptyPath => Pick("The path must not be empty.", "Der Pfad darf nicht leer sein.");
    public static string InvalidWindowsCharacter(string path) => Pick(
        $"Path '{path}' contains a character that is not allowed in Windows file or directory names.",
        $"Der Pfad '{path}' enthält ein Zeichen, das in Windows-Datei- oder Ordnernamen nicht zulässig ist.");
    /// <summary>
    /// One sentence covers three cases: a name with a leading space, a trailing space, or a
    /// trailing period.
    /// </summary>
    public static string InvalidTrailingCharacter(string path) => Pick(
        $"Path '{path}' contains a name that begins or ends with a space, or ends with a period.",
        $"Der Pfad '{path}' enthält einen Namen, der mit einem Leerzeichen beginnt oder endet oder mit einem Punkt endet.");
    public static string DotPathElement(string path) => Pick(
        $"Path '{path}' contains a '.' or '..' path element.",
        $"Der Pfad '{path}' enthält ein Pfadelement namens '.' oder '..'.");
    /// <summary>
    /// The 255 is written into both literals, so a change to the limit means editing both strings.
    /// </summary>
    public static string PathElementTooLong(string path) => Pick(
        $"Path '{path}' contains a name longer than 255 characters.",
        $"Der Pfad '{path}' enthält einen Namen mit mehr als 255 Zeichen.");
    public static string InvalidUnicodeFilename(string path) => Pick(
        $"Path '{path}' contains malformed Unicode that cannot be represented as a valid APFS filename.",
        $"Der Pfad '{path}' enthält fehlerhaftes Unicode, das nicht als gültiger APFS-Dateiname dargestellt werden kann.");
    /// <summary>
    /// AbsolutePath puts the quoted path at the end of the sentence, while the other path messages
    /// put it near the start.
    /// </summary>
    public static string AbsolutePath(string path) => Pick($"Absolute paths are not allowed: '{path}'.", $"Absolute Pfade sind nicht zulässig: '{path}'.");
    public static string OutsideBasePath(string path) => Pick(
        $"Path '{path}' resolves outside the allowed project folder.",
        $"Der Pfad '{path}' liegt außerhalb des zulässigen Projektordners.");
    /// <summary>
    /// String interpolation formats the DateTime values with CultureInfo.CurrentCulture, not the UI
    /// culture that picks the language. For example, German wording can appear with an en-US date
    /// format. The raw timestamp is printed as a number first, followed by its UTC conversion.
    /// </summary>
    public static string TimestampOutsideRange(long timestamp, DateTime timestampUtc, DateTime nowUtc) => Pick(
        $"Timestamp {timestamp} (= {timestampUtc} UTC) is not within 30 minutes of client time {nowUtc} UTC.",
        $"Der Zeitstempel {timestamp} (= {timestampUtc} UTC) liegt nicht innerhalb von 30 Minuten der Clientzeit {nowUtc} UTC.");
    /// <summary>
    /// The command name is quoted exactly as it appeared in the message JSON.
    /// </summary>
    public static string UnknownCommand(string command) => Pick($"Unknown command '{command}' in message JSON.", $"Unbekannter Befehl '{command}' in der JSON-Nachricht.");
}
