// Stand-in: FileSystemStorageClient replaces the file-storage service that IAppConfig.Storage
// names, keeping posted files in a folder on this machine.
namespace TorroZo.Web;

/// <summary>
/// A small working replacement for a file-storage service: it keeps each posted file under a
/// root folder on this machine, at the path it was posted to (a null body posts an empty file).
/// It takes a Stream or a byte array.
/// </summary>
public class FileSystemStorageClient(string rootDirectory) : IStorageClient
{
    public string RootDirectory { get; } = Path.GetFullPath(rootDirectory);

    public string PathOf(string path)
    {
        var full = Path.GetFullPath(Path.Combine(RootDirectory, path.TrimStart('/', '\\')));
        if (!full.StartsWith(RootDirectory + Path.DirectorySeparatorChar))
            throw new ArgumentException($"'{path}' is outside the storage root", nameof(path));
        return full;
    }

    public async Task PostAsync<T>(string path, T data)
    {
        var file = PathOf(path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using var target = File.Create(file);
        switch (data)
        {
            case null:
                break;
            case Stream stream:
                if (stream.CanSeek) stream.Position = 0;
                await stream.CopyToAsync(target);
                break;
            case byte[] bytes:
                await target.WriteAsync(bytes);
                break;
            default:
                throw new NotSupportedException($"cannot store a {typeof(T).Name}");
        }
    }
}
