// Stand-in for the maker's export storage: each result is a file under the storage path.
using System;
using System.IO;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Garvovex.Printing.Sense.Repository
{
    public class ExportResultMetadata
    {
        public string FileName { get; set; }
        public string MediaType { get; set; }
        public Guid RequestId { get; set; }
        public long Size { get; set; }
    }

    public interface IExportStorage
    {
        string Store(ExportResultMetadata metadata, ICallContext callContext, Stream stream);
        void Delete(Guid requestId);
    }

    public class FileExportStorage : IExportStorage
    {
        private readonly string _storagePath;

        public FileExportStorage(string storagePath)
        {
            _storagePath = storagePath;
        }

        public string Store(ExportResultMetadata metadata, ICallContext callContext, Stream stream)
        {
            Directory.CreateDirectory(_storagePath);
            var location = Path.Combine(_storagePath, metadata.FileName);
            stream.Position = 0;
            using (var file = File.Create(location))
            {
                stream.CopyTo(file);
            }
            metadata.Size = stream.Length;
            return location;
        }

        public void Delete(Guid requestId)
        {
            if (!Directory.Exists(_storagePath))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(_storagePath, requestId.ToString("N") + ".*"))
            {
                File.Delete(file);
            }
        }
    }
}
