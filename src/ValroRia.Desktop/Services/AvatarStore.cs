using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;

namespace ValroRia.Desktop.Services;

/// <summary>Profile pictures kept on this computer only, one per account, under the data directory.</summary>
public sealed class AvatarStore(string dataDirectory)
{
    private const long MaxBytes = 10 * 1024 * 1024;
    private readonly string folder = Path.Combine(dataDirectory, "avatars");

    /// <summary>The file name is a hash of the account id, so no id can name a path outside the folder.</summary>
    private string PathFor(string accountId) => Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId))) + ".img");

    public async Task SaveAsync(string accountId, StorageFile file)
    {
        if (new FileInfo(file.Path).Length > MaxBytes) throw new InvalidDataException("Изображение больше 10 МБ.");
        var bytes = await File.ReadAllBytesAsync(file.Path);
        // The content is checked, not the extension: PNG and JPEG start with fixed signatures.
        if (!bytes.AsSpan().StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47]) && !bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF]))
            throw new InvalidDataException("Выберите изображение PNG или JPG.");
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(PathFor(accountId), bytes);
    }

    /// <summary>The image is read into memory, so the file is not held open while it is shown.</summary>
    public async Task<BitmapImage?> LoadAsync(string accountId)
    {
        var path = PathFor(accountId);
        if (!File.Exists(path)) return null;
        var image = new BitmapImage();
        using var stream = new MemoryStream(await File.ReadAllBytesAsync(path));
        await image.SetSourceAsync(stream.AsRandomAccessStream());
        return image;
    }

    public Task RemoveAsync(string accountId)
    {
        File.Delete(PathFor(accountId));
        return Task.CompletedTask;
    }
}
