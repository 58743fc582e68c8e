/*
 * Wraps a skin entry as a bindable card. The constructor decodes the preview and every animation
 * frame once, from the entry's protected bytes or from files under its source directory, and
 * derives a dark stage color from the entry's color. After that, the card only swaps among those
 * decoded bitmaps when AdvancePreviewFrame is called with a running index. It raises
 * PropertyChanged for width, selection, editability and preview changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Resources;

namespace LumenSkin;

public sealed class SkinCard : INotifyPropertyChanged
{
    public SkinEntry Entry { get; }
    internal HashSet<string> ResourceTargets { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Specific entry ids, then an id prefix-and-suffix pattern, take precedence over the category.
    /// Only when none of them match is the category mapped, and an unrecognized category is shown
    /// unchanged.
    /// </summary>
    public string DisplayCategory => Entry.Id switch { var id when id == StringTable.CachedString507() => StringTable.StringAt40(), var id when id == StringTable.CachedString508() => StringTable.StringAt41(), var id when id == StringTable.CachedString509() => StringTable.CachedString510(), _ when Entry.Id.StartsWith(StringTable.CachedString511(), StringComparison.Ordinal) && Entry.Id.EndsWith(StringTable.CachedString512(), StringComparison.Ordinal) => StringTable.StringAt42(), _ => Entry.Category switch { var category when category == StringTable.CachedString513() => StringTable.StringAt39(), var category when category == StringTable.CachedString514() || category == StringTable.CachedString515() => StringTable.StringAt41(), var category when category == StringTable.CachedString516() => StringTable.StringAt42(), _ => Entry.Category } };
    public BitmapSource PreviewImage { get; private set; }
    public IReadOnlyList<BitmapSource> Animation { get; }
    public Color StageColor { get; }
    public string VersionLabel => StringTable.CachedString517() + Entry.Version;
    public string PreviewLabel => Entry.Name + StringTable.CachedString518();
    public string SelectionLabel => Entry.Name + StringTable.CachedString519();
    public string RemoveLabel => Entry.Name + StringTable.CachedString520();
    double cardWidth = 238;
    /// <summary>
    /// Changes smaller than 0.1 are ignored, so small layout jitter raises no notifications;
    /// otherwise two notifications are raised, and PreviewWidth reads the same field.
    /// </summary>
    public double CardWidth { get => cardWidth; set { if (Math.Abs(cardWidth - value) < 0.1) return; cardWidth = value; Notify(StringTable.CachedString521()); Notify(StringTable.CachedString522()); } }
    /// <summary>
    /// Leaves a two-unit margin (the default 238 gives 236) and never drops below 1.
    /// </summary>
    public double PreviewWidth => Math.Max(1, cardWidth - 2);

    bool selected;
    public bool IsSelected { get => selected; set { if (selected == value) return; selected = value; Notify(StringTable.StringAt43()); } }
    bool editable = true;
    public bool IsEditable { get => editable; set { if (editable == value) return; editable = value; Notify(StringTable.CachedString523()); } }

    /// <summary>
    /// The index is reduced modulo the frame count, so a rising counter cycles through the frames:
    /// with 3 frames, index 7 shows frame 1. Because % keeps the sign, the index must be
    /// non-negative.
    /// </summary>
    public void AdvancePreviewFrame(int index)
    {
        if (Animation.Count < 2) return;
        var next = Animation[index % Animation.Count];
        // Preview and frames share one decode cache, so the same bitmap instance can recur and
        // needs no notification.
        if (ReferenceEquals(PreviewImage, next)) return;
        PreviewImage = next;
        Notify(StringTable.CachedString524());
    }

    public SkinCard(SkinEntry entry)
    {
        Entry = entry;
        var previewBlend = Entry.PreviewBlend == StringTable.StringAt224();
        var cache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        // Paths are cached case-insensitively, so a preview that is also a frame is decoded only
        // once.
        BitmapSource Image(string path) { if (!cache.TryGetValue(path, out var image)) cache[path] = image = Load(Entry, path, previewBlend); return image; }
        PreviewImage = Image(Entry.Preview);
        Animation = Entry.Frames.Select(Image).ToArray();
        var color = (Color)ColorConverter.ConvertFromString(Entry.Color);
        // Each channel is 11% of the skin color on a slightly different dark base, truncated to a
        // byte: black gives (18,20,22) and white gives (46,48,50).
        StageColor = Color.FromRgb((byte)(18 + color.R * .11), (byte)(20 + color.G * .11), (byte)(22 + color.B * .11));
    }
    /// <summary>
    /// The stream is disposed on return, which works because OnLoad makes EndInit read all pixels
    /// first. Freezing lets other threads use the bitmap.
    /// </summary>
    private static BitmapSource Load(SkinEntry skin, string path, bool unpremultiply)
    {
        using Stream stream = skin.ProtectedSource is { } protectedSource ? new MemoryStream(protectedSource.Bytes(path), false) : File.OpenRead(Path.Combine(skin.SourceDirectory, path));
        var decoded = new BitmapImage();
        decoded.BeginInit(); decoded.CacheOption = BitmapCacheOption.OnLoad; decoded.StreamSource = stream; decoded.EndInit(); decoded.Freeze();
        if (!unpremultiply) return decoded;
        var converted = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
        var stride = converted.PixelWidth * 4; var pixels = new byte[stride * converted.PixelHeight]; converted.CopyPixels(pixels, stride, 0);
        for (int x = 0; x < pixels.Length; x += 4)
        {
            int maximum = Math.Max(pixels[x], Math.Max(pixels[x + 1], pixels[x + 2]));
            // The brightest color channel is treated as coverage. For example, B=64, G=128, R=32,
            // A=255 gives alpha 128 and colors 127, 255, 63; black becomes transparent and is
            // skipped to avoid dividing by zero.
            pixels[x + 3] = (byte)(pixels[x + 3] * maximum / 255);
            if (maximum == 0) continue;
            for (int channel = 0; channel < 3; channel++) pixels[x + channel] = (byte)(pixels[x + channel] * 255 / maximum);
        }
        var image = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        image.Freeze(); return image;
    }
    void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    public event PropertyChangedEventHandler PropertyChanged;
}
