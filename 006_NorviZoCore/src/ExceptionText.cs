/*
 * Reduces an exception to the message of its innermost cause, flattening an AggregateException
 * first; null input gives an empty string.
 */
using System;

namespace NorviZo.Core
{
    // 日志与界面用「根因句」。多层 WebException/包装往往只是「出错。」会误导排查。
    public static class ExceptionText
    {
        public static string RootMessage(Exception ex)
        {
            if (ex == null) return "";
            var root = ex;
            if (root is AggregateException && root.InnerException != null)
                root = ((AggregateException)root).Flatten().InnerException;
            while (root.InnerException != null)
                root = root.InnerException;
            return root.Message ?? "";
        }
    }
}
