/*
 * Defines how far a foreground application was resolved, from unresolved to identified. It also
 * declares a file system interface with existence checks, directory enumeration and attribute
 * reads, used for window placement identity.
 */
namespace PrideRen.Core.Models;

public interface IWindowPlacementIdentityFileSystem
{
    Boolean FileExists(String path);

    Boolean DirectoryExists(String path);

    IEnumerable<String> EnumerateDirectories(String path);

    FileAttributes GetAttributes(String path);
}
