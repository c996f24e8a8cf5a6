/*
 * Returns a fixed text saying the MSSQL module is loaded.
 */
namespace NorviZo.Mssql
{
    public static class MssqlModule
    {
        public static string StatusText()
        {
            return "MSSQL 模块已加载：实例、用户库备份、zip。";
        }
    }
}
