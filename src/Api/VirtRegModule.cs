/*
 * Exposes virtualized registry keys over HTTP under /api. A GET returns the raw JSON text from a
 * native call, and a POST takes a list of regex queries and returns each key whose path, or path
 * joined with a value name, matches any query. Both routes fetch the JSON fresh on every request
 * through GetVirtualizedKeys, which calls the native function twice: first to learn the needed
 * length, then to fill a buffer of that size. The search parses that JSON dynamically, and
 * ConstructKeyInfo copies each matching key into typed objects. It attaches CAP directory details
 * from the same JSON and the first active CAP from the cap manager whose file path starts with
 * that directory.
 */
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using VirtFsService.ErrorHandling;
using VirtFsService.VirtualReg;

namespace VirtFsService.Api
{
    public class VirtRegModule : NancyModule
    {

        /// <summary>
        /// Route paths are relative to the "/api" base, so the GET is served at
        /// /api/virtualizedkeys.
        /// </summary>
        public VirtRegModule(IVirtualRegManager regManager, ICapManager capManager) : base("/api")
        {
            _regManager = regManager;
            _capManager = capManager;

            // The native JSON is passed through unparsed and is sent as text rather than as a JSON
            // content type.
            Get[_rootEndPoint] = _ =>
            {
                var virtKeys = GetVirtualizedKeys();
                return Response.AsText(virtKeys);
            };

            Post[_searchEndPoint] = _ =>
            {
                // Binding reads the request body; when it has no QueryList field, the property
                // stays null.
                var searchParams = this.Bind<SearchParams>();
                if (searchParams.QueryList == null || searchParams.QueryList.Count == 0)
                {
                    Logger.Info($"No search parameters passed to search endpoint: {_searchEndPoint}.");
                    // A null or empty list ends the request here, before any native call or CAP
                    // lookup.
                    return HttpStatusCode.NoContent; // 204, no search strings.
                }

                Logger.Info($"Received: {searchParams.QueryList.Count} strings to search for.");

                // CAP info is fetched once per request and shared by every matching key below.
                var allCapInfo = _capManager.GetAllInfo();
                var knownKeys = GetVirtualizedKeys();
                // The JSON is parsed into a dynamic Json.NET object, so Path, Values and similar
                // members are resolved at run time, and a property absent from the JSON reads as
                // null.
                dynamic keys = JsonConvert.DeserializeObject(knownKeys);
                var results = new Match();

                if (keys.Keys == null)
                {
                    Logger.Info("Didn't find any virtualized registry key information.");
                    return HttpStatusCode.NoContent;
                }

                foreach (var key in keys.Keys)
                {
                    bool keyMatches = false;
                    // Check for path match first
                    foreach (var query in searchParams.QueryList)
                    {
                        // Each query is used as a case-insensitive regular expression with a
                        // one-second limit per IsMatch call; an invalid pattern or a timeout
                        // throws and is not caught in this handler.
                        if (Regex.IsMatch((string) key.Path, query, RegexOptions.IgnoreCase, QueryMatchTimeout))
                        {
                            Logger.Info($"Found a match for string: {query} based on key path: {key.Path}.");
                            keyMatches = true;
                            break; // Either way, we don't need to continue looking. We matched.
                        }

                        // key.Values is checked as ConstructKeyInfo checks it; a key whose Values
                        // is missing or JSON null is matched on its path alone.
                        if (key.Values == null)
                        {
                            continue;
                        }

                        foreach (var valueName in key.Values)
                        {
                            // The tested string is the key path, a backslash, then the value name;
                            // for example, "HKLM\Soft\Foo" with value "Bar" becomes
                            // "HKLM\Soft\Foo\Bar", so the pattern must escape the backslash to
                            // match it.
                            if (Regex.IsMatch($"{key.Path}\\{(string) valueName.Name}", query, RegexOptions.IgnoreCase, QueryMatchTimeout))
                            {
                                Logger.Info(
                                    $"Found a match for string: {query} based on key path: {key.Path} and value name: {valueName.Name}.");
                                keyMatches = true;
                                // This break leaves only the value loop; later queries are still
                                // tried, but nothing resets keyMatches, so the key is added once.
                                break;
                            }
                        }
                    }

                    if (keyMatches)
                    {
                        // The whole parsed document is passed so that the key's CAP index can be
                        // looked up in CapDirectories.
                        var keyInfo = ConstructKeyInfo(key, keys, allCapInfo);

                        Logger.Info($"Adding key: {key.Path} to match collection.");
                        results.MatchingKeys.Add(keyInfo);
                    }
                }

                Logger.Info($"Returning match collection. Count: {results.MatchingKeys.Count}.");
                var toReturn = JsonConvert.SerializeObject(results);
                return Response.AsText(toReturn);
            };
        }

        /// <summary>
        /// Copies one dynamic key into a KeyInfo. CapIndex is cast to int, AllowedSessions is
        /// enumerated and each element converted to int, and values are copied with at most one
        /// level of alternates.
        /// </summary>
        private static KeyInfo ConstructKeyInfo(dynamic key, dynamic virtualizedKeys, List<ActiveCapInfo> allCapInfos)
        {
            Logger.Info("Constructing output key information.");
            KeyInfo toReturn = new KeyInfo();
            toReturn.CapIndex = (int)key.CapIndex;
            toReturn.Path = key.Path;
            toReturn.ValueCount = key.ValueCount;
            toReturn.Values = new List<ValueInfo>();
            var allowedSessions = new List<int>();
            foreach (var session in key.AllowedSessions)  
            {
                int convertedSession = session;
                allowedSessions.Add(convertedSession);
            }
            toReturn.AllowedSessions = allowedSessions;

            // Setup for CAP information package. 
            Logger.Info($"Checking for CAP information that matches index: {key.CapIndex}.");
            // We know the CAP directory information, so we check the list of caps and offer the CAP object for construction. 
            Logger.Info("Checking CAP directory information for matches.");
            if (virtualizedKeys.CapDirectories != null)
            {
                foreach (dynamic capDir in virtualizedKeys.CapDirectories)
                {
                    // The first directory entry whose Index equals the key's CapIndex is used; if
                    // none matches, CapDirectory stays null and MatchingProducts stays empty.
                    if (capDir.Index == toReturn.CapIndex)
                    {
                        Logger.Info("Found matching CAP directory information. Filling information.");
                        toReturn.CapDirectory = capDir.CapDirectory;
                        foreach (var capDirProduct in capDir.Products)
                        {
                            string convertedProduct = capDirProduct;
                            toReturn.MatchingProducts.Add(convertedProduct);
                        }
                        break;
                    }
                }
            }

            // Find cap key. 
            foreach (var capInfo in allCapInfos.Where(capInfo => toReturn.CapDirectory != null && capInfo.CapFilePath.StartsWith(toReturn.CapDirectory)))
            {
                // Takes the first ActiveCapInfo, in list order, whose CapFilePath begins with
                // CapDirectory, e.g. directory "C:\Caps\A" matches "C:\Caps\A\app.cap"; with no
                // directory found, CapInfo stays null.
                toReturn.CapInfo = capInfo;
                break;
            }

            // Value saving. 

            Logger.Info($"Filling in key: {key.Path} value information if present.");
            // Check if there are values to fill. 
            if (key.Values != null)
            {
                foreach (var value in key.Values)
                {
                    var newValue = new ValueInfo();
                    newValue.CapIndex = value.CapIndex;
                    newValue.DataSize = value.DataSize;
                    newValue.Kind = value.Kind;
                    newValue.Data = value.Data;
                    newValue.Name = value.Name;
                    newValue.AlternateValues = new List<ValueInfo>();

                    // toFill keeps the top-level value because newValue is reassigned for each
                    // alternate below.
                    var toFill = newValue;
                    Logger.Info($"Filling in key: {key.Path} alternate value information if present.");

                    // The property name is read exactly as written here; a value whose JSON lacks
                    // it gets an empty AlternateValues list.
                    if (value.AlernateValues != null)
                    {
                        foreach (var alternateValue in value.AlernateValues)
                        {
                            Logger.Info($"Filling in key: {key.Path} alternate value: {alternateValue.Name} information.");
                            newValue = new ValueInfo();
                            newValue.CapIndex = alternateValue.CapIndex;
                            newValue.DataSize = alternateValue.DataSize;
                            newValue.Kind = alternateValue.Kind;
                            newValue.Data = alternateValue.Data;
                            newValue.Name = alternateValue.Name;
                            // Don't need to check this one, we can't have more than 2 levels. 
                            newValue.AlternateValues = new List<ValueInfo>();
                            // Alternates are attached to the top-level value, and their own
                            // AlternateValues lists are always left empty.
                            toFill.AlternateValues.Add(newValue);
                        }
                    }

                    Logger.Info("Adding value information to the key.");
                    toReturn.Values.Add(toFill); // Don't need to null check, if there are no alt values it will work. 
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Uses the usual native two-call pattern: a sizing call reports the required length in
        /// characters, then a second call fills a buffer of exactly that size.
        /// </summary>
        private string GetVirtualizedKeys()
        {
            Logger.Debug("Getting list of virtualized registry keys.");

            // Determine string length. 
            uint requiredBufferLen;
            // Only the reported length is used from this first call; its return code is not
            // checked.
            NativeRegInterface.GetVirtualizedKeys(new StringBuilder(1024), 1024, out requiredBufferLen);
            // Because the length is unsigned, only zero fails this test, and zero is treated as
            // failure.
            if (requiredBufferLen <= 0)
            {
                Logger.Error("Unable to retrieve keys. Required buffer length not set."); // Log before exception. 
                throw new VirtFsException("Unable to retrieve virtualized registry keys.");
            }

            Logger.Debug($"Required buffer length (chars): {requiredBufferLen}");

            // Allocate string. 
            StringBuilder tempKeys = new StringBuilder((int)requiredBufferLen);
            // Request keys. 
            if (NativeRegInterface.GetVirtualizedKeys(tempKeys, requiredBufferLen, out requiredBufferLen) != 0)
            {
                // Any nonzero return from the filling call is treated as failure and surfaced as a
                // VirtFsException.
                Logger.Error("Unable to retrieve keys. ");
                throw new VirtFsException("Error when retrieving virtualized registry keys.");
            }

            Logger.Debug("Keys retrieved successfully.");
            return tempKeys.ToString();

        }

       

        // POST endpoint for searching through keys and values. 
        public class SearchParams
        {
            /// <summary>
            /// These entries are regular-expression patterns, not literal substrings.
            /// </summary>
            public List<string> QueryList { get; set; } // The strings we're going to compare.
        }

        /// <summary>
        /// The logger is named after the declaring type, so every log line from this module carries
        /// that name.
        /// </summary>
        private static readonly ILog Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The limit applies separately to each Regex.IsMatch call, not to the whole search.
        /// </summary>
        private static readonly TimeSpan QueryMatchTimeout = TimeSpan.FromSeconds(1);

        private const string _rootEndPoint = "/virtualizedkeys";
        /// <summary>
        /// Used both to register the search route and in the log message for an empty search.
        /// </summary>
        private string _searchEndPoint = "/virtualizedkeys/search";
        private ICapManager _capManager;

        private IVirtualRegManager _regManager;

        // Holds the keys and CAP information. 
        public class KeyInfo
        {
            /// Path, allowed sessions and cap info is something we can pull from the key information. 
            /// CapPath is something we'll have to pull from the CAP directory based on the index.
            /// The values will need to be broken out. 
            public List<int> AllowedSessions { get; set; }
            public string CapDirectory { get; set; }
            public int CapIndex { get; set; }
            /// <summary>
            /// Initialized so that ConstructKeyInfo can add products without a null check.
            /// </summary>
            public List<string> MatchingProducts { get; set; } = new List<string>();
            public string Path { get; set; }
            public int ValueCount { get; set; }
            public List<ValueInfo> Values { get; set; }
            public ActiveCapInfo CapInfo { get; set; }
        }

        public class Match
        {
            /// <summary>
            /// Starts empty, so a search with no matches serializes as an empty list rather than
            /// null.
            /// </summary>
            public List<KeyInfo> MatchingKeys { get; set; } = new List<KeyInfo>();
        }

        // Gets placed in the KeyInfo return object
        public class ValueInfo
        {
            /// <summary>
            /// Filled only for top-level values; an alternate value carries an empty list.
            /// </summary>
            public List<ValueInfo> AlternateValues { get; set; }
            public int CapIndex { get; set; }
            public string Path { get; set; }
            public object Data { get; set; }
            public int DataSize { get; set; }
            public int Kind { get; set; }
            public string Name { get; set; }
        }
    }
}
