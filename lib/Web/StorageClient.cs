namespace TorroZo.Web;

/// <summary>Where file content is posted, by a path such as "merchant/images/logo.png".</summary>
public interface IStorageClient
{
    Task PostAsync<T>(string path, T data);
}
