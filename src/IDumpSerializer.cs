using System;

namespace psadumpagent
{
    /// <summary>
    /// A interface that serializes dump data into a file.
    /// </summary>
    /// <exception><see cref="OutOfMemoryException" />, <see cref="BUException" /></exception>
    public interface IDumpSerializer
    {
        /// <summary>
        /// Name of the file that is created by the serializer in the working directory,
        /// outside of the backup archive.
        /// </summary>
        string MainDumpFileName { get; }
        /// <summary>
        /// Name of the file that is created by the serializer in the working directory, ready to add to the backup.
        /// </summary>
        string ExportFileName { get; }

        /// <summary>
        /// Serializes dump data to a file.
        /// </summary>
        /// <exception><see cref="OutOfMemoryException" />, <see cref="BUException" /></exception>
        void Serialize();
    }
}
