/*
 * Computes two folder paths once, when the class is first used: the folder holding this assembly
 * and its config subfolder. Both end with the platform separator, so a file name can be appended
 * directly.
 */
namespace Hydro.CommonBase
{
    public static class GlobalPath
    {
        /// <summary>
        /// 存放Hydro.CommonBase.dll的文件夹，以分隔符结尾
        /// </summary>
        public static readonly string Path = System.IO.Path.GetDirectoryName(typeof(GlobalPath).Assembly.Location) + System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// import NAME.dll 引用的库所在的文件夹
        /// </summary>
        public static readonly string configPath = Path + "config" + System.IO.Path.DirectorySeparatorChar;
    }
}
