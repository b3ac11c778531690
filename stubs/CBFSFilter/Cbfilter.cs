// Stand-in for callback.CBFSFilter.Cbfilter, the kernel file filter driver component. Here no
// driver exists: the component keeps the filter and reparse rules it is given in memory, raises
// no events by itself, and lets a caller (a test or a try) raise each event the service subscribes
// to through the Raise* methods. RuntimeLicense is a plain property; no licence is checked.
using System;
using System.Collections.Generic;
using System.Linq;

namespace callback.CBFSFilter
{
    /// <summary>
    /// The control flags the service puts on its filter rules.
    /// </summary>
    [Flags]
    public enum Operations : long
    {
        Enum = 0x1,
        Reparse = 0x2,
        Write = 0x4,
    }

    public class FilterRule
    {
        public string Mask { get; set; }

        public int AccessFlags { get; set; }

        public long ControlFlags { get; set; }

        public long NotifyFlags { get; set; }
    }

    public class ReparseRule
    {
        public string Mask { get; set; }

        public string NewMask { get; set; }

        public string ProductName { get; set; }

        public int Flags { get; set; }
    }

    public class Cbfilter
    {
        [ThreadStatic]
        private static long _originatorToken;

        [ThreadStatic]
        private static string _originatorProcessName;

        [ThreadStatic]
        private static bool _inEvent;

        private readonly object _lock = new object();

        /// <summary>
        /// Keyed by mask, ignoring case, as the file system compares names.
        /// </summary>
        private readonly Dictionary<string, FilterRule> _filterRules =
            new Dictionary<string, FilterRule>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, ReparseRule> _reparseRules =
            new Dictionary<string, ReparseRule>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<CbfilterReparseFileNameEventArgs> OnReparseFileName;

        public event EventHandler<CbfilterBeforeReadFileEventArgs> OnBeforeReadFile;

        public event EventHandler<CbfilterBeforeWriteFileEventArgs> OnBeforeWriteFile;

        public event EventHandler<CbfilterAfterGetFileSizesEventArgs> OnAfterGetFileSizes;

        public event EventHandler<CbfilterAfterEnumerateDirectoryEventArgs> OnAfterEnumerateDirectory;

        public string RuntimeLicense { get; set; }

        public bool ProcessCachedIORequests { get; set; }

        /// <summary>
        /// True from StartFilter to StopFilter. A stopped filter raises no event.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Snapshot of the filter rules, in no particular order.
        /// </summary>
        public IList<FilterRule> FilterRules
        {
            get
            {
                lock (_lock)
                {
                    return _filterRules.Values.Select(r => new FilterRule
                    {
                        Mask = r.Mask,
                        AccessFlags = r.AccessFlags,
                        ControlFlags = r.ControlFlags,
                        NotifyFlags = r.NotifyFlags
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Snapshot of the reparse rules, in no particular order.
        /// </summary>
        public IList<ReparseRule> ReparseRules
        {
            get
            {
                lock (_lock)
                {
                    return _reparseRules.Values.Select(r => new ReparseRule
                    {
                        Mask = r.Mask,
                        NewMask = r.NewMask,
                        ProductName = r.ProductName,
                        Flags = r.Flags
                    }).ToList();
                }
            }
        }

        public void StartFilter(int timeout)
        {
            Active = true;
        }

        public void StopFilter()
        {
            Active = false;
        }

        /// <summary>
        /// Adds a rule, or adds the flags to the rule already held for the mask. False for an empty
        /// mask.
        /// </summary>
        public bool AddFilterRule(string mask, int accessFlags, long controlFlags, long notifyFlags)
        {
            if (string.IsNullOrEmpty(mask))
            {
                return false;
            }

            lock (_lock)
            {
                FilterRule rule;
                if (!_filterRules.TryGetValue(mask, out rule))
                {
                    rule = new FilterRule { Mask = mask };
                    _filterRules[mask] = rule;
                }

                rule.AccessFlags |= accessFlags;
                rule.ControlFlags |= controlFlags;
                rule.NotifyFlags |= notifyFlags;
                return true;
            }
        }

        /// <summary>
        /// Takes the given flags (-1 for all) off the rule for the mask, and drops the rule when no
        /// flag is left. False when no rule is held for the mask.
        /// </summary>
        public bool DeleteFilterRule(string mask, int accessFlags, long controlFlags, long notifyFlags)
        {
            if (string.IsNullOrEmpty(mask))
            {
                return false;
            }

            lock (_lock)
            {
                FilterRule rule;
                if (!_filterRules.TryGetValue(mask, out rule))
                {
                    return false;
                }

                rule.AccessFlags &= ~accessFlags;
                rule.ControlFlags &= ~controlFlags;
                rule.NotifyFlags &= ~notifyFlags;
                if (rule.AccessFlags == 0 && rule.ControlFlags == 0 && rule.NotifyFlags == 0)
                {
                    _filterRules.Remove(mask);
                }

                return true;
            }
        }

        /// <summary>
        /// Adds a reparse rule from mask to newMask, replacing one held for the same mask. False for
        /// an empty mask or target.
        /// </summary>
        public bool AddReparseRule(string mask, string newMask, string productName, int flags)
        {
            if (string.IsNullOrEmpty(mask) || string.IsNullOrEmpty(newMask))
            {
                return false;
            }

            lock (_lock)
            {
                _reparseRules[mask] = new ReparseRule
                {
                    Mask = mask,
                    NewMask = newMask,
                    ProductName = productName,
                    Flags = flags
                };
                return true;
            }
        }

        /// <summary>
        /// Removes the reparse rule held for the mask (the product name is not compared). False
        /// when none is held.
        /// </summary>
        public bool DeleteReparseRule(string mask, string productName)
        {
            if (string.IsNullOrEmpty(mask))
            {
                return false;
            }

            lock (_lock)
            {
                return _reparseRules.Remove(mask);
            }
        }

        /// <summary>
        /// The token of the process whose request raised the current event, or -1 outside an
        /// event or when the raiser gave none.
        /// </summary>
        public long GetOriginatorToken()
        {
            return _inEvent ? _originatorToken : -1;
        }

        /// <summary>
        /// The image path of the process whose request raised the current event, or "" outside an
        /// event.
        /// </summary>
        public string GetOriginatorProcessName()
        {
            return _inEvent ? (_originatorProcessName ?? string.Empty) : string.Empty;
        }

        public void RaiseReparseFileName(CbfilterReparseFileNameEventArgs e, long originatorToken = -1, string originatorProcessName = "")
        {
            Raise(OnReparseFileName, e, originatorToken, originatorProcessName);
        }

        public void RaiseBeforeReadFile(CbfilterBeforeReadFileEventArgs e, long originatorToken = -1, string originatorProcessName = "")
        {
            Raise(OnBeforeReadFile, e, originatorToken, originatorProcessName);
        }

        public void RaiseBeforeWriteFile(CbfilterBeforeWriteFileEventArgs e, long originatorToken = -1, string originatorProcessName = "")
        {
            Raise(OnBeforeWriteFile, e, originatorToken, originatorProcessName);
        }

        public void RaiseAfterGetFileSizes(CbfilterAfterGetFileSizesEventArgs e, long originatorToken = -1, string originatorProcessName = "")
        {
            Raise(OnAfterGetFileSizes, e, originatorToken, originatorProcessName);
        }

        public void RaiseAfterEnumerateDirectory(CbfilterAfterEnumerateDirectoryEventArgs e, long originatorToken = -1, string originatorProcessName = "")
        {
            Raise(OnAfterEnumerateDirectory, e, originatorToken, originatorProcessName);
        }

        /// <summary>
        /// Calls the handlers on the calling thread, with the originator set for the call as the
        /// driver sets it for the thread that serves a request.
        /// </summary>
        private void Raise<T>(EventHandler<T> handlers, T e, long originatorToken, string originatorProcessName)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            if (handlers == null || !Active)
            {
                return;
            }

            var outerInEvent = _inEvent;
            var outerToken = _originatorToken;
            var outerName = _originatorProcessName;
            _inEvent = true;
            _originatorToken = originatorToken;
            _originatorProcessName = originatorProcessName;
            try
            {
                handlers(this, e);
            }
            finally
            {
                _inEvent = outerInEvent;
                _originatorToken = outerToken;
                _originatorProcessName = outerName;
            }
        }
    }
}
