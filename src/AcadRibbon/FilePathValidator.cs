/*
 * Screens a caller-supplied single file path and reports the first problem as a message, returning
 * null when the path passes. ValidatePath runs its checks in a fixed order: empty input, a
 * raw-prefix test through GetPathPrefixError, normalisation with Path.GetFullPath, the extension
 * list, and then a set of blocked roots read from environment variables on each call.
 */
using System;
using System.IO;
using System.Linq;

namespace AcadRibbon
{
    // Checks single-file paths: allowed extensions only, and no writes below protected folders.
    internal static class FilePathValidator
    {
        // Returns null when allowed; otherwise an error message.
        public static string ValidatePath(string filePath, params string[] allowedExtensions)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return StringTables.StringTable.GetString658();
            // Runs on the raw, trimmed text, before GetFullPath rewrites it.
            string pathError = GetPathPrefixError(filePath);
            if (pathError != null) return pathError;

            string full;
            // GetFullPath throws on malformed paths, and that exception becomes an error message
            // that names the original input.
            try { full = Path.GetFullPath(filePath); }
            catch (Exception) { return StringTables.StringTable.Text196() + filePath + StringTables.StringTable.GetString659(); }

            string ext = Path.GetExtension(full);
            // Extensions are matched case-insensitively against the normalised path's extension.
            // If no allowed extensions are passed, every path is rejected here.
            if (!allowedExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
                return StringTables.StringTable.GetString660() + string.Join(StringTables.StringTable.GetString661(), allowedExtensions) + StringTables.StringTable.GetString662() + ext + StringTables.StringTable.GetString663();

            foreach (string root in GetBlockedRoots())
            {
                if (string.IsNullOrEmpty(root)) continue;
                // Trailing backslashes are trimmed before the suffix is appended, so a root
                // written with or without one yields the same prefix.
                if (full.StartsWith(root.TrimEnd('\\') + StringTables.StringTable.GetString565(), StringComparison.OrdinalIgnoreCase))
                    return StringTables.StringTable.GetString664() + root + StringTables.StringTable.GetString665();
            }
            return null;
        }

        // Rejects paths that start with a disallowed prefix.
        public static string GetPathPrefixError(string filePath)
        {
            // Null input is replaced before trimming. Both prefixes are compared ordinally, so
            // this test is case-sensitive.
            string path = (filePath ?? StringTables.StringTable.Text91()).Trim();
            if (path.StartsWith(StringTables.StringTable.GetString566(), StringComparison.Ordinal)
                || path.StartsWith(StringTables.StringTable.GetString666(), StringComparison.Ordinal))
                return StringTables.StringTable.GetString667();
            return null;
        }

        /// <summary>
        /// Rebuilt on every call, so changes to the process environment take effect at once. The
        /// last two entries append the same three segments to two different environment values.
        /// </summary>
        private static string[] GetBlockedRoots()
        {
            string documentsCommon = Path.Combine(GetEnvironmentValue(StringTables.StringTable.GetString668()), StringTables.StringTable.GetString669(),
                StringTables.StringTable.GetString670(), StringTables.StringTable.GetString671());
            string documentsCommonX86 = Path.Combine(GetEnvironmentValue(StringTables.StringTable.GetString672()), StringTables.StringTable.GetString669(),
                StringTables.StringTable.GetString670(), StringTables.StringTable.GetString671());
            return new[]
            {
                GetEnvironmentValue(StringTables.StringTable.GetString673()),
                GetEnvironmentValue(StringTables.StringTable.GetString674()),
                GetEnvironmentValue(StringTables.StringTable.GetString675()), GetEnvironmentValue(StringTables.StringTable.GetString676()),
                documentsCommon,
                documentsCommonX86,
            };
        }

        internal static string GetEnvironmentValue(string name)
        {
            // An unset variable yields the string-table fallback instead of null, so Path.Combine
            // in GetBlockedRoots never receives null.
            return Environment.GetEnvironmentVariable(name) ?? StringTables.StringTable.Text91();
        }
    }
}
