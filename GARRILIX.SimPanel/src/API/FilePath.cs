/*
 * Converts between absolute paths and paths relative to another file; the shell API builds
 * relative paths and plain joining resolves them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace GARRILIX.SimPanel.API
{
    static class FilePath
    {
         [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern Boolean PathRelativePathTo([Out] StringBuilder pszPath, [In] String pszFrom, [In] UInt32 dwAttrFrom, [In] String pszTo, [In] UInt32 dwAttrTo);

        public static String GetFullPath(String filePath1, String filePath2)
        {
            // Any path containing ".\", including "..\", counts as relative and is joined
            // unnormalized to filePath1's folder: "C:\p\f.xml" with ".\a.xml" gives
            // "C:\p\.\a.xml".
            if (filePath2.Contains(@".\"))
                return new FileInfo(filePath1).DirectoryName + @"\" + filePath2;
            return filePath2;
        }

        public static String GetRelativePath(String filePath1, String filePath2)
        {
            StringBuilder builder = new StringBuilder(260);
            // Attribute value 0 makes the API treat both arguments as files rather than
            // directories, so the result is relative to filePath1's folder.
            UInt32 fromType = 0;
            UInt32 toType = 0;
            Boolean succeeded = PathRelativePathTo(builder, filePath1, fromType, filePath2, toType);
            // On failure, such as paths on different drives, filePath2 comes back unchanged.
            return succeeded ? builder.ToString() : filePath2;
        }
    }
}
