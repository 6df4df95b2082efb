using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InSight.Project.Abstract
{
    /// <summary>
    /// The images the user works on.
    /// </summary>
    public interface IProject
    {
        event Action<List<ImageData>> ImagesAdded;
        event Action Cleared;

        /// <summary>
        /// sorted: ordered by path; otherwise in the order they were added.
        /// </summary>
        IEnumerable<ImageData> GetImages(bool sorted);

        void Clear();

        /// <summary>
        /// Adds the files that exist and are not in the project yet; readMetaData reads each
        /// file's EXIF (slow on large files). Returns the number added.
        /// </summary>
        Task<int> TryAddImages(List<string> paths, bool readMetaData);

        bool TryAddImage(string path);
    }
}
