/*
 * Declares loading and saving AppSettings, and separately the file primitives a store can use:
 * exists, read, create directory, write with flush, replace, move and delete.
 */
namespace Qingyi.Core;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}

public interface ISettingsFileOperations
{
    bool FileExists(string path);
    string ReadAllText(string path);
    void CreateDirectory(string path);
    void WriteAllTextAndFlush(string path, string contents);
    void ReplaceFile(string sourceFileName, string destinationFileName);
    void MoveFile(string sourceFileName, string destinationFileName);
    void DeleteFile(string path);
}
