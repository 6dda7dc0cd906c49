/*
 * Bindable entry for one file or folder in a media bin. Thumbnail and details are loaded lazily:
 * after Arm or ArmInfo supply a token, reading Thumbnail or Length/Resolution hands the item to
 * ClipThumbnails, which later delivers through SetThumbnail or SetInfo/SetPictureInfo. Two pixel
 * counters compare the size last asked for with the size delivered, so a change to the shared
 * ThumbPixels leads to a fresh request. Retry and Restage raise a Thumbnail change so bindings
 * read the getter again and set off that request.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using AX.Media;
using AX.Ui;

namespace EVRARO;

// One file or folder of a media bin: what it is, where it sits, its details and its thumbnail.
public sealed class ClipItem : INotifyPropertyChanged
{
    private bool _picked;
    private bool _editing;
    private BitmapSource _thumbnail;
    /// <summary>
    /// Size last requested from the loader; _gotPixels is the size of the thumbnail actually held.
    /// </summary>
    private int _askedPixels;
    private int _gotPixels;
    /// <summary>
    /// Both stay null until Arm or ArmInfo, and while null nothing is loaded.
    /// </summary>
    private CancellationToken? _thumbToken;
    private CancellationToken? _infoToken;

    public string Path { get; private set; }
    public string Name { get; private set; }
    public string Date { get; } = "";
    public string Size { get; } = "";
    /// <summary>
    /// Empty parts are skipped, so a folder, whose Date and Size stay empty, gets an empty string
    /// with no separator.
    /// </summary>
    public string SubText =>
        string.Join(" · ", new[] { Date, Size }.Where(t => !string.IsNullOrEmpty(t)));
    public long Bytes { get; }
    // Reading either asks for the file's details once a token has been armed.
    private string _length = "";
    public string Length { get { AskInfo(); return _length; } private set => _length = value; }
    private string _resolution = "";
    public string Resolution { get { AskInfo(); return _resolution; } private set => _resolution = value; }
    public bool HasInfo { get; private set; }
    public void SetInfo(double seconds, int width, int height)
    {
        // Seconds are rounded and clamped at zero: 3725.4 becomes 3725 and shows as "1:02:05",
        // while 75 shows as "1:15".
        var span = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        Length = span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                                      : span.ToString(@"m\:ss", CultureInfo.InvariantCulture);
        // Either dimension at or below zero leaves the resolution blank; HasInfo then stops
        // AskInfo from asking again.
        Resolution = width > 0 && height > 0 ? $"{width}×{height}" : "";
        HasInfo = true;
        Changed(nameof(Length)); Changed(nameof(Resolution));
    }
    // A picture has a resolution but no runtime.
    public void SetPictureInfo(int width, int height)
    {
        Length = "";
        Resolution = width > 0 && height > 0 ? $"{width}×{height}" : "";
        HasInfo = true;
        Changed(nameof(Length)); Changed(nameof(Resolution));
    }
    public bool IsFolder { get; }
    public bool IsProject { get; private set; }
    public bool IsImage => !IsFolder && MediaFolders.IsImage(Path);

    // The file to scrub through, or null for a folder, a project or a still image.
    public string ScrubPath => !IsProject && !IsFolder && !IsImage ? Path : null;

    public BinNode Twin { get; init; }

    public bool IsPicked
    {
        get => _picked;
        set
        {
            // Skips the event when the value is unchanged, unlike IsEditing, which raises it on
            // every set.
            if (_picked == value) return;
            _picked = value;
            Changed(nameof(IsPicked));
        }
    }

    public bool IsEditing
    {
        get => _editing;
        set
        {
            _editing = value;
            Changed(nameof(IsEditing));
        }
    }

    // Reading it asks the loader again whenever the wanted size differs from the last ask.
    public BitmapSource Thumbnail
    {
        get
        {
            // Asks only for a non-folder with a live token and a new size; _askedPixels is updated
            // before the call so repeated reads at the same size do not ask again.
            if (!IsFolder && _thumbToken is { } token && !token.IsCancellationRequested
                && ThumbPixels != _askedPixels)
            {
                _askedPixels = ThumbPixels;
                ClipThumbnails.Loader.Invoke(this, ThumbPixels, token);
            }
            return _thumbnail;
        }
        set
        {
            _thumbnail = value;
            Changed(nameof(Thumbnail));
        }
    }

    public void SetThumbnail(BitmapSource image, int pixels)
    {
        // The delivered size is kept so Arm and Dropped can roll the requested size back to it.
        _gotPixels = pixels;
        Thumbnail = image;
        ClipThumbnails.Remember(this, image);
    }

    public void ReleaseThumbnail(BitmapSource image)
    {
        // A stale image from an earlier load is ignored; clearing both counters makes the next
        // read ask again. No change event is raised.
        if (!ReferenceEquals(_thumbnail, image)) return;
        _thumbnail = null;
        _askedPixels = _gotPixels = 0;
    }

    /// <summary>
    /// Rolls the request back to the delivered size, so a later read asks again only if ThumbPixels
    /// differs from what is held.
    /// </summary>
    public void Dropped() => _askedPixels = _gotPixels;

    public void Retry()
    {
        // Raising the change makes bindings re-read Thumbnail, whose getter then issues the
        // request.
        if (ThumbPixels != _askedPixels) Changed(nameof(Thumbnail));
    }

    internal (string, int, CancellationToken)? Making { get; set; }

    public void Restage()
    {
        // Like Retry, but only for items that have asked at least once.
        if (_askedPixels > 0 && ThumbPixels != _askedPixels) Changed(nameof(Thumbnail));
    }

    public void Arm(CancellationToken token)
    {
        _thumbToken = token;
        // With nothing delivered yet, _gotPixels is 0, so the next read asks; if a 256-pixel image
        // is held and ThumbPixels is 256, no new request follows.
        _askedPixels = _gotPixels;
    }

    public void ArmInfo(CancellationToken token)
    {
        // Info already present, folders and projects are never asked for details.
        if (HasInfo || IsFolder || IsProject) return;
        _infoToken = token;
        // Signals Length so a binding reads it, which calls AskInfo.
        Changed(nameof(Length));
    }

    void AskInfo()
    {
        if (HasInfo || _infoToken is not { } token || token.IsCancellationRequested) return;
        // Clearing the token first makes the request one-shot per ArmInfo.
        _infoToken = null;
        ClipThumbnails.LoadInfoAsync(this, token);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string Format { get; private set; } = "";

    public ClipItem(FileInfo file)
    {
        Path = file.FullName;
        Name = System.IO.Path.GetFileNameWithoutExtension(file.Name);
        // Megabytes with one decimal: 1,572,864 bytes shows as "1.5 MB".
        Size = $"{file.Length / 1024.0 / 1024:0.#} MB";
        Bytes = file.Length;
        Date = $"{file.LastWriteTime:yy-MM-dd HH:mm}";
        Format = System.IO.Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant();
        IsProject = MediaFolders.IsProject(file.Name);
        // Kilobytes with no decimals and a floor of 1, so a 300-byte project shows "1 KB".
        if (IsProject) Size = $"{Math.Max(1, file.Length / 1024.0):0} KB"; // bytes, not MB
    }

    public ClipItem(DirectoryInfo folder)
    {
        IsFolder = true;
        Path = folder.FullName;
        Name = folder.Name;
    }

    // Follows a rename in place: path, name, and what the extension decides.
    public void Renamed(string path)
    {
        Path = path;
        // Folders keep their full name; files drop the extension, which alone decides Format and
        // IsProject.
        Name = IsFolder ? System.IO.Path.GetFileName(path) : System.IO.Path.GetFileNameWithoutExtension(path);
        if (!IsFolder) Format = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        if (!IsFolder) IsProject = MediaFolders.IsProject(path);
        Changed(nameof(Path)); Changed(nameof(Name)); Changed(nameof(Format));
        Changed(nameof(IsProject)); Changed(nameof(ScrubPath));
    }

    /// <summary>
    /// Shared by every item; after changing it, Retry or Restage make items request the new size.
    /// </summary>
    public static int ThumbPixels { get; set; } = 256;
}
