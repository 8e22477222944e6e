// Stand-in for Tekla Structures' Open API (namespace Tekla.Structures.Catalogs): only the custom
// component import that the plug-in calls. The open model's catalog is its folder. Not Tekla's code.
using System.IO;
using Tekla.Structures.Model;

namespace Tekla.Structures.Catalogs
{
    public class CatalogHandler
    {
        public bool GetConnectionStatus() => OpenModel.Current != null;

        /// <summary>
        /// Copies every .uel file of <paramref name="folder"/> into the open model's folder; true where
        /// the folder holds one.
        /// </summary>
        public bool ImportCustomComponentItems(string folder)
        {
            var model = OpenModel.Current;
            if (model == null || !Directory.Exists(folder)) return false;

            var files = Directory.GetFiles(folder, "*.uel");
            foreach (var file in files)
                File.Copy(file, Path.Combine(model.Path, Path.GetFileName(file)), true);
            return files.Length > 0;
        }
    }
}
