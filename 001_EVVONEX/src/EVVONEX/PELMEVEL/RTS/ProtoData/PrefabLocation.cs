/*
 * Names a prefab by an optional resources folder and a path, saves and loads them as two strings
 * in that order, and joins them into one proto data path.
 */
using System.IO;
using System.Text;

using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public struct PrefabLocation : IStreamSerializable
    {
        public string ResourcesFolder;
        public string PrefabPath;

        public void Save(BinaryWriter writer)
        {
            writer.WriteStringOrEmpty(ResourcesFolder);
            writer.WriteStringOrEmpty(PrefabPath);
        }

        public void Load(BinaryReader reader)
        {
            this.ResourcesFolder = reader.ReadStringOrEmpty();
            this.PrefabPath = reader.ReadStringOrEmpty();
        }

        /// <summary>
        /// The default value, with both strings left unset.
        /// </summary>
        public static PrefabLocation Null { get { return new PrefabLocation(); } }
        public bool IsNull { get { return ResourcesFolder.IsNullOrEmpty() && PrefabPath.IsNullOrEmpty(); } }

        public bool HasResourcesFolder { get { return !ResourcesFolder.IsNullOrEmpty(); } }

        /// <summary>
        /// Empty when both parts are empty. Otherwise it gives folder, slash and path, or the path
        /// alone when there is no folder. Example: "Units" and "Archer" give "Units/Archer".
        /// </summary>
        public string ProtoDataPath
        {
            get
            {
                if (IsNull)
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                if (HasResourcesFolder)
                {
                    sb.Append(this.ResourcesFolder);
                    sb.Append('/');
                }
                sb.Append(this.PrefabPath);
                return sb.ToString();
            }
        }
    }
}
