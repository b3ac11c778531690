using System;
using System.Reflection;
using callback.CBFSFilter;
using log4net;
using NonBlocking;
using VirtFsService.Util;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// Adds and removes filter and reparse rules for both the long and short (8.3) forms of each
    /// path. _knownRules records the masks that were added.
    /// </summary>
    public class FilterRuleManager
    {
        #region Members

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Cbfilter _filter;
        private string _productName;

        #endregion

        #region Constructors

        /// <summary>
        /// Keys ignore case. Masks are stored as given, so callers should pass the same form when
        /// they look one up.
        /// </summary>
        private ConcurrentDictionary<string, string> _knownRules =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FilterRuleManager(Cbfilter filter, string productName)
        {
            _filter = filter;
            _productName = productName;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Delete all filter rules for paths in set relating to sourcePath.
        /// </summary>
        /// <param name="sourcePath">The path to delete all filter rules for.</param>
        /// <param name="checkKnownRules">By default just attempt to delete anyway, if checkKnownRules is true
        /// we check knownRules list to see if the rule even exists. Otherwise we may be deleting something that
        /// doesn't exist in the filter.</param>
        public void DeleteAllFilterRules(string sourcePath, bool checkKnownRules = false)
        {
            if (checkKnownRules)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Checking known rules list for mask: " + sourcePath + ".");
                }

                string entry;
                // The lookup uses the cleaned path, so a rule added under a "\*.*" mask is not
                // found this way.
                _knownRules.TryGetValue(StringUtil.CleanTrailingSpecAndSlash(sourcePath), out entry);

                if (String.IsNullOrEmpty(entry))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Did not find existing rule for path: " + sourcePath + ".");
                    }

                    return;
                }
            }

            string cleanPath = StringUtil.CleanTrailingSpecAndSlash(sourcePath);
            string shortPath = FsPath.GetShortPath(cleanPath);

            Logger.Debug("Deleting all rules for path: " + cleanPath + ".");

            // The -1 arguments are passed for every operation slot. Each of the path itself and
            // path\*.* (the sub directory mask HandleReparseDirectory adds) is deleted in turn.
            bool result = _filter.DeleteFilterRule(cleanPath, -1, -1, -1);
            Logger.Debug(String.Format("Delete result for path: {0}: {1}.", cleanPath, result));
            cleanPath += "\\*.*";
            Logger.Debug("Deleting all rules for path: " + cleanPath + ".");
            result = _filter.DeleteFilterRule(cleanPath, -1, -1, -1);
            Logger.Debug(String.Format("Delete result for path: {0}: {1}.", cleanPath, result));

            // An empty short path means no 8.3 name exists, so only the long form had rules.
            if (String.IsNullOrEmpty(shortPath))
            {
                //Nothing else to do here.
                return;
            }

            //Repeat for short path.
            Logger.Debug("Deleting all rules for short path: " + shortPath + ".");
            result = _filter.DeleteFilterRule(shortPath, -1, -1, -1);
            Logger.Debug(String.Format("Delete result for path: {0}: {1}.", shortPath, result));
            shortPath += "\\*.*";
            Logger.Debug("Deleting all rules for path: " + shortPath + ".");
            result = _filter.DeleteFilterRule(shortPath, -1, -1, -1);
            Logger.Debug(String.Format("Delete result for path: {0}: {1}.", shortPath, result));
        }

        /// <summary>
        /// Deletes reparse rules relating to sourcePath.
        /// </summary>
        /// <param name="sourcePath">The path to delete filter rules for.</param>
        /// <returns>Result of removal.</returns>
        public bool DeleteReparse(string sourcePath)
        {
            string cleanPath = StringUtil.CleanTrailingSpecAndSlash(sourcePath) + "\\*";

            Logger.Debug("Deleting reparse mask: " + cleanPath + ".");

            if (!(_filter.DeleteReparseRule(cleanPath, _productName)))
            {
                return false;
            }

            // Removing the "\*" that was added above gives the plain path needed to look up the
            // 8.3 name.
            cleanPath = StringUtil.CleanTrailingSpecAndSlash(cleanPath);
            string shortPath = FsPath.GetShortPath(cleanPath);

            if (String.IsNullOrEmpty(shortPath))
            {
                return true;
            }

            shortPath += "\\*";
            Logger.Debug("Deleting short reparse mask: " + shortPath + ".");

            if (!(_filter.DeleteReparseRule(shortPath, _productName)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set a filter reparse rule.
        /// </summary>
        /// <param name="sourcePath">The source of the reparse.</param>
        /// <param name="targetPath">The target of the reparse.</param>
        /// <param name="directory">True for directory, false for file.</param>
        /// <returns>Result of setting reparse rule.</returns>
        public bool Reparse(string sourcePath, string targetPath, bool directory)
        {
            string sourceMask = StringUtil.CleanTrailingSpecAndSlash(sourcePath) + "\\*";
            string targetMask = StringUtil.CleanTrailingSpecAndSlash(targetPath) + "\\*";

            // A file reparse uses the exact path, so the "\*" added for folders is removed.
            if (!directory)
            {
                //If we are not being asked to reparse an entire folder clean up the paths by removing trailing slashes.
                sourceMask = StringUtil.CleanTrailingSpecAndSlash(sourceMask);
                targetMask = StringUtil.CleanTrailingSpecAndSlash(targetMask);
            }

            Logger.Debug("Adding reparse from path: " + sourceMask + " => " + targetMask + ".");

            if (!(_filter.AddReparseRule(sourceMask, targetMask, _productName, 0)))
            {
                return false;
            }

            sourceMask = StringUtil.CleanTrailingSpecAndSlash(sourceMask);
            // The 8.3 name must come from the plain path, so the "\*" is removed first.
            string shortSourcePath = FsPath.GetShortPath(sourceMask);

            if (String.IsNullOrEmpty(shortSourcePath))
            {
                return true;
            }

            shortSourcePath += "\\*";

            if (!directory)
            {
                shortSourcePath = StringUtil.CleanTrailingSpecAndSlash(shortSourcePath);
            }

            Logger.Debug("Adding short path reparse from path: " + shortSourcePath + " => " + targetMask + ".");

            // The short source points to the same long-form target mask.
            if (!(_filter.AddReparseRule(shortSourcePath, targetMask, _productName, 0)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets a filter rule to handle directory enumeration.
        /// </summary>
        /// <param name="sourcePath">The path to set a filter rule for.</param>
        /// <returns>Result of adding the rule.</returns>
        public bool HandleEnumDirectory(string sourcePath)
        {
            // Lock on this so the long and short rules and their _knownRules entries are added
            // together.
            lock (this)
            {
                string cleanPath = StringUtil.CleanTrailingSpecAndSlash(sourcePath);
                Logger.Debug("Adding enumerate directory handler for path: " + cleanPath + ".");

                if (
                    !(_filter.AddFilterRule(cleanPath, 0, (long) Operations.Enum,
                        0)))
                {
                    return false;
                }

                // Record only after the filter accepts the rule. A failure later can leave the
                // long rule without its short one.
                _knownRules.TryAdd(cleanPath, cleanPath);

                cleanPath = StringUtil.CleanTrailingSpecAndSlash(cleanPath);
                string shortPath = FsPath.GetShortPath(cleanPath);

                if (String.IsNullOrEmpty(shortPath))
                {
                    return true;
                }

                //Repeat everything for short path if we have it.
                if (
                    !(_filter.AddFilterRule(shortPath, 0, (long) Operations.Enum,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(shortPath, shortPath);

                Logger.Debug("Filter rule handling completed successfully for path: " + cleanPath + ".");

                return true;
            }
        }

        /// <summary>
        /// Sets a filter rule to handle directory reparsing.
        /// </summary>
        /// <param name="sourcePath">The path to set a filter rule for.</param>
        /// <returns>Result of adding the rule.</returns>
        public bool HandleReparseDirectory(string sourcePath)
        {
            lock (this)
            {
                string cleanPath = StringUtil.CleanTrailingSpecAndSlash(sourcePath);

                Logger.Debug("Adding initial reparse handler for path: " + cleanPath + ".");

                //Add initial rule to handle directory.

                if (
                    !(_filter.AddFilterRule(cleanPath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(cleanPath, cleanPath);

                //Add reparse rule to handle sub directories.

                cleanPath = cleanPath + "\\*.*";

                Logger.Debug(
                    "Handler for directory itself added. Adding reparse handler for sub directories: " + cleanPath + ".");

                if (
                    !(_filter.AddFilterRule(cleanPath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(cleanPath, cleanPath);
                // Removes "\*.*" before looking up the short path, so the 8.3 name is of the
                // folder itself.
                cleanPath = StringUtil.CleanTrailingSpecAndSlash(cleanPath);

                string shortPath = FsPath.GetShortPath(cleanPath);

                if (String.IsNullOrEmpty(shortPath))
                {
                    return true;
                }

                Logger.Debug("Adding reparse handler for short path: " + shortPath);

                if (
                    !(_filter.AddFilterRule(shortPath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(shortPath, shortPath);

                shortPath = shortPath + "\\*.*";

                Logger.Debug("Adding reparse handler for sub directories of short path: " + shortPath + ".");

                if (
                    !(_filter.AddFilterRule(shortPath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(shortPath, shortPath);
                
                return true;
            }
        }

        /// <summary>
        /// Sets a filter rule to handle file reparsing.
        /// </summary>
        /// <param name="sourcePath">The path to set a filter rule for.</param>
        /// <returns>Result of adding the rule.</returns>
        public bool HandleReparseFile(string sourcePath)
        {
            lock (this)
            {
                Logger.Debug("Adding reparse handler for file: " + sourcePath + ".");

                if (
                    !(_filter.AddFilterRule(sourcePath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(sourcePath, sourcePath);

                // The file path is not cleaned, so the short lookup uses the path as the caller
                // passed it.
                string shortPath = FsPath.GetShortPath(sourcePath);

                if (String.IsNullOrEmpty(shortPath))
                {
                    return true;
                }

                Logger.Debug("Adding reparse handler for short path: " + shortPath);

                if (
                    !(_filter.AddFilterRule(shortPath, 0, (long) Operations.Reparse,
                        0)))
                {
                    return false;
                }

                _knownRules.TryAdd(shortPath, shortPath);
                
                return true;
            }
        }

        #endregion
    }
}
