// Stand-in for the file picker plugin (Plugin.FilePicker, Plugin.FilePicker.Abstractions). The user's pick is
// answered by the host: set CrossFilePicker.Current.NextFilePath to the path of the file picked (it is read when
// PickFile runs), or to null for a cancelled pick (PickFile then gives null). It stays set until changed.
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public byte[] DataArray { get; set; }
    }
}

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public class FilePickerImplementation
    {
        public string NextFilePath { get; set; }

        // Completes at once, so the caller continues on its own (UI) thread.
        public Task<FileData> PickFile()
        {
            string path = NextFilePath;
            if (path == null) return Task.FromResult<FileData>(null);
            return Task.FromResult(new FileData { FileName = Path.GetFileName(path), FilePath = path, DataArray = File.ReadAllBytes(path) });
        }
    }
}
