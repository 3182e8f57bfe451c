using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Constructs;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Helpers
{
    /// <summary>
    /// The files a step works on: its sources, narrowed by the binder's filter, each source's
    /// destination, and the checks made before a destination is written.
    /// </summary>
    public static class StepFiles
    {
        /// <summary>
        /// The filter settings of the binder.
        /// </summary>
        public static FilterConstruct Filter(FileOptionsFilterBinder binder)
        {
            return new FilterConstruct
            {
                ExcludeMask = binder.ExcludeMask ?? string.Empty,
                RegularExpression = binder.RegularExpression,
                SubFolder = binder.SubFolder,
                IsOlder = binder.IsOlder,
                OlderDateTime = binder.OlderDateTime,
                IsNewer = binder.IsNewer,
                NewerDateTime = binder.NewerDateTime,
                MatchCase = binder.MatchCase
            };
        }

        /// <summary>
        /// The files the source names: a file, a folder, or a folder with a wildcard mask such as
        /// C:\In\*.txt, less those the filter leaves out.
        /// </summary>
        public static List<string> Sources(string source, FilterConstruct filter)
        {
            string folder = source, mask = "*";
            if (!Directory.Exists(source))
            {
                folder = Path.GetDirectoryName(source);
                mask = Path.GetFileName(source);
                if (string.IsNullOrEmpty(folder)) folder = ".";
            }
            if (!Directory.Exists(folder))
                throw new ActivityException(CryptographyErrors.InputPathInvalid, R.ErrorInputPathInvalid);

            var options = filter.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            var include = new Regex(Wildcards(mask), options);
            var exclude = string.IsNullOrEmpty(filter.ExcludeMask) ? null
                : new Regex(filter.RegularExpression ? filter.ExcludeMask : Wildcards(filter.ExcludeMask), options);
            var files = Directory.GetFiles(folder, "*", filter.SubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(file =>
                {
                    var name = Path.GetFileName(file);
                    var written = File.GetLastWriteTime(file);
                    return include.IsMatch(name)
                           && (exclude == null || !exclude.IsMatch(name))
                           && (!filter.IsOlder || written < filter.OlderDateTime)
                           && (!filter.IsNewer || written > filter.NewerDateTime);
                })
                .OrderBy(file => file, StringComparer.Ordinal)
                .ToList();
            if (files.Count == 0)
                throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
            return files;
        }

        /// <summary>
        /// The destination of one source: the destination itself when it names a file and there is
        /// one source, else the source's name in the destination folder with the extension added
        /// (encrypt, sign) or taken off (decrypt, verify).
        /// </summary>
        public static string Destination(string source, string destination, int sourceCount,
                                         string appendExtension, string removeExtension)
        {
            bool folder = sourceCount > 1 || Directory.Exists(destination)
                          || destination.EndsWith("/") || destination.EndsWith("\\");
            if (!folder) return destination;

            Directory.CreateDirectory(destination);
            string name = Path.GetFileName(source);
            if (!string.IsNullOrEmpty(appendExtension))
                name += appendExtension.StartsWith(".") ? appendExtension : "." + appendExtension;
            if (!string.IsNullOrEmpty(removeExtension))
            {
                string extension = removeExtension.StartsWith(".") ? removeExtension : "." + removeExtension;
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && name.Length > extension.Length)
                    name = name.Substring(0, name.Length - extension.Length);
            }
            return Path.Combine(destination, name);
        }

        /// <summary>
        /// Refuses a destination the binder's overwrite settings don't let the step write.
        /// </summary>
        public static void CheckOverwrite(FileOptionsFilterBinder binder, string source, string destination)
        {
            bool exists = File.Exists(destination);
            if (exists && !binder.Overwrite)
                throw new ActivityException(CryptographyErrors.FileAlreadyExist, R.ErrorFileAlreadyExist_f, destination);
            if (exists && binder.OnlyIfNewer && File.GetLastWriteTimeUtc(destination) > File.GetLastWriteTimeUtc(source))
                throw new ActivityException(CryptographyErrors.FileNewerThanSource, R.ErrorFileNewerThanSource_f, destination);
            if (!exists && binder.OnlyIfExists)
                throw new ActivityException(CryptographyErrors.FileNotExistAtDestination, R.ErrorFileNotExistAtDestination);
        }

        /// <summary>
        /// Refuses key ring files that are named but absent.
        /// </summary>
        public static void CheckKeyRings(string publicKeyRing, string secretKeyRing)
        {
            if (!string.IsNullOrEmpty(publicKeyRing) && !File.Exists(publicKeyRing))
                throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist, R.ErrorPublicKeyRingFileNotExist_f, publicKeyRing);
            if (!string.IsNullOrEmpty(secretKeyRing) && !File.Exists(secretKeyRing))
                throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist, R.ErrorSecretKeyRingFileNotExist_f, secretKeyRing);
        }

        /// <summary>
        /// Wildcard masks separated by ';' as one whole-name pattern.
        /// </summary>
        private static string Wildcards(string masks)
        {
            var parts = masks.Split(';').Where(m => m.Trim().Length > 0)
                .Select(m => Regex.Escape(m.Trim()).Replace(@"\*", ".*").Replace(@"\?", "."));
            return "^(" + string.Join("|", parts) + ")$";
        }
    }
}
