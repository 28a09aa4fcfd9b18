using GeodeWPF.Model;
using GeodeWPF.Utils;
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace GeodeWPF
{
    static class IniPersistenceModel
    {
        #region Constants
        private const string ORDER_SUFFIX = "|DI$PLAY_ORDER";
        private const string CATEGORIES_SECTION_NAME = "Categories";
        private const string PARENTS_SECTION_NAME = "Parents";
        private const string FAVORITES_FOLDER_NAME = "Favorites";
        #endregion Constants

        #region Methods - Public
        #region Methods - Public - Load
        /// <summary>
        /// Loads the server structure from the specified files.
        /// </summary>
        public static IList<PersistentMapContainer> Load(string sysIniPath, string userIniPath, out string defaultContainer)
        {
            if (!File.Exists(sysIniPath)) {
                throw new ApplicationException($"Required ini file {sysIniPath} does not exist.");
            }
            var parser = new FileIniDataParser();
            var sysIniData = parser.ReadFile(sysIniPath);
            var usrIniData = File.Exists(userIniPath) ? parser.ReadFile(userIniPath) : null;

            // categories section (root load)
            var sysGeode = sysIniData["Geode"];
            defaultContainer = sysGeode == null ? null : sysGeode["DefaultSource"];

            var categories = LoadCategories(sysIniData, usrIniData, CATEGORIES_SECTION_NAME);

            // Order servers within categories
            // Reading order in v1.0 and v1.1 is not compatible
            var sourceTreeVersion = usrIniData?["Geode"]?["SourceTreeVersion"];
            var fallback = false;
            if (sourceTreeVersion != null && sourceTreeVersion == "1.1")
            {
                foreach (var cat in categories)
                {
                    var sb = new StringBuilder(cat.Title);

                    if (cat.Title.EndsWith(ORDER_SUFFIX))
                    {
                        sb.Append('$'); // This case is handled elsewhere, but it's worth noting to avoid being a cause of bugs
                    }
                    sb.Append(ORDER_SUFFIX);

                    string orderKey = EscapeKey(sb.ToString());

                    // A 1.1 user file with a display-order section for any category switches every
                    // category to the ordered loader, so one saved order is enough to take the
                    // ordered path.
                    if (usrIniData[orderKey] != null)
                    {
                        fallback = true;
                        break;
                    }
                }
            }

            if (fallback)
            {
                LoadOrderedServers(categories, sysIniData, usrIniData);
            }
            else
            {
                // Each machine root category is wrapped once so that "refN" keys anywhere in the
                // tree, in either file, can point back at it by its 1-based position in the
                // machine file, whatever user categories were merged in front of it.
                var refCategories = categories.Where(c => c.IsPredefined).Select(c => new RefCategory(c)).ToList();

                LoadUnorderedServers(categories, sysIniData, usrIniData, refCategories, refCategories, true);
            }

            return categories;
        }
        #endregion Methods - Public - Load

        #region Methods - Public - Saved tree
        private static readonly XmlSerializer TreeSerializer =
            new XmlSerializer(typeof(List<PersistentMapContainer>), new XmlRootAttribute("MapContainers"));

        /// <summary>
        /// Saves the user's tree, with every change made to it, as XML. LoadSavedTree reads it back
        /// and SyncPredefinedItems then merges the machine file into it.
        /// </summary>
        public static void SaveTree(string userTreePath, IList<PersistentMapContainer> containers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(userTreePath)));
            using (var writer = new StreamWriter(userTreePath, false, Encoding.UTF8))
            {
                TreeSerializer.Serialize(writer, new List<PersistentMapContainer>(containers));
            }
        }

        /// <summary>
        /// The tree SaveTree wrote; null when none was saved yet.
        /// </summary>
        public static IList<PersistentMapContainer> LoadSavedTree(string userTreePath)
        {
            if (!File.Exists(userTreePath))
            {
                return null;
            }
            using (var reader = new StreamReader(userTreePath, Encoding.UTF8))
            {
                return (List<PersistentMapContainer>)TreeSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The saved form of a live container and its children, the inverse of
        /// MapServiceProxy.CreateMapContainer.
        /// </summary>
        public static PersistentMapContainer ToPersistent(MapContainer container)
        {
            var pmc = new PersistentMapContainer
            {
                Title = container.Title,
                ContainerType = container.ContainerType,
                Protocol = container.ProtocolName,
                IsFavorite = container.IsFavorite,
                IsPredefined = container.IsPredefined,
            };
            pmc.Parameters.AddRange(container.GetPersistentParameterCollection());
            pmc.Children.AddRange(container.Children.Select(ToPersistent));
            return pmc;
        }

        #endregion Methods - Public - Saved tree

        #region Methods - Public - Sync
        /// <summary>
        /// Synchronizes predefined items. Removes categories/servers not in Servers_REQUIRED.ini
        /// and (re)adds those from it.
        /// </summary>
        public static void SyncPredefinedItems(string sysIniPath, IList<PersistentMapContainer> containers, out string defaultSource)
        {
            // sys ini root load
            if (!File.Exists(sysIniPath)) {
                defaultSource = null;
                return;
            }

            var parser = new FileIniDataParser();
            var sysIniData = parser.ReadFile(sysIniPath);
            var sysGeode = sysIniData["Geode"];
            defaultSource = sysGeode == null ? null : sysGeode["DefaultSource"];

            var sysCats = LoadCategories(sysIniData, null, CATEGORIES_SECTION_NAME);
            var refCategories = sysCats.Select(item => new RefCategory(item)).ToList();

            LoadUnorderedServers(sysCats, sysIniData, null, refCategories, null, true);

            MergeCategories(containers, sysCats);

            // find all INI-specified categories in sys listing
            var predefCats = sysCats.Flatten(c => c.Children).Where(x => x.ContainerType == MapContainerType.CATEGORY).ToList();

            SyncPredefCategories(containers, predefCats);

            // remove unreferencing predefs
            foreach (var cat in containers.Where(c => c.ContainerType == MapContainerType.CATEGORY).ToList())
            {
                // SingleOrDefault throws if the machine tree holds two root categories with the
                // same title.
                var sysCat = sysCats.SingleOrDefault(sc => sc.Title == cat.Title);
                var servers = sysCat?.Children.Where(x => x.ContainerType == MapContainerType.SERVER).ToList() ?? new List<PersistentMapContainer>();
                RemoveUnreferencedPredefs(cat, servers);
            }

            // Find parents
            var parentCats = LoadCategories(sysIniData, null, PARENTS_SECTION_NAME);

            if (parentCats.Any()) {
                LoadUnorderedServers(parentCats, sysIniData, null, refCategories, null, true);

                // Remove any categories from containers that already exist in parents
                // This is the most basic implementation, as it assumes that a category that exists as a parent must be at the root,
                // and that it cannot possibly be a parent more than once
                // A more advanced implementation would manage parenthood separately from Cat1/Cat2...CatN, and error if a category occurs as a parent more than once
                foreach (RefCategory refCategory in refCategories)
                {
                    if (refCategory.IsReferenced)
                    {
                        // A referenced root category is removed from the root so it shows up only
                        // under the parent that references it; SingleOrDefault throws on duplicate
                        // titles.
                        PersistentMapContainer outParent = containers.SingleOrDefault(sc => sc.Title == refCategory.Container.Title);
                        containers.Remove(outParent);
                    }
                }

                // The copy is taken before Clear so the remaining containers can be appended after
                // the parents.
                var oldContainers = new List<PersistentMapContainer>(containers);

                // Put parents at the top of the tree
                containers.Clear();
                containers.AddRange(parentCats);
                containers.AddRange(oldContainers);
            }
        }
        #endregion Methods - Public - Sync
        #endregion Methods - Public

        #region Methods - Private

        #region Methods - Private - Generic Map Container loading
        private static IList<PersistentMapContainer> LoadCategories(IniData sysData, IniData usrData, string sectionName)
        {
            // Machine categories go in first so user categories with the same title merge into
            // them rather than duplicating them.
            var categories = CreateCategories(sysData[sectionName], true); // start with ro machine ini items
            
            if (usrData != null) {
                // INI structure in user dir differs a little from sys
                // translate to internal and merge
                var usrCats = CreateCategories(usrData[sectionName], false);
                MergeCategories(categories, usrCats);
            }
            return categories;
        }

        // Cats defined in the INI
        private static IList<PersistentMapContainer> CreateCategories(KeyDataCollection cats, bool isPredefined)
        {
            if (cats == null)
                return new List<PersistentMapContainer>();

            // Confusingly, cat1 doesn't necessarily come first, need to respect the numerical indices instead
            var lcats = new PersistentMapContainer[cats.Count];

            foreach (var cat in cats)
            {
                // The key name from its fourth character on is read as a 1-based slot, so "cat3"
                // lands at index 2. Keys shorter than three characters, a non-numeric tail, an
                // index past the section's key count, or gaps in the numbering throw or leave null
                // slots in the list.
                var index = int.Parse(cat.KeyName.Substring(3)) - 1;
                lcats[index] = new PersistentMapContainer
                {
                    Title = cat.Value,
                    ContainerType = MapContainerType.CATEGORY,
                    Protocol = RemoteProtocol.LOCAL.ToString(),
                    IsPredefined = isPredefined,
                    IsFavorite = cat.Value == FAVORITES_FOLDER_NAME
                };
            }
            return new List<PersistentMapContainer>(lcats);
        }

        // logic for merging servers/cats in user dir and app dir
        private static void MergeCategories(IList<PersistentMapContainer> containers, IList<PersistentMapContainer> toMerge)
        {
            // Tracks the last merged item so each new item is inserted right after it, keeping the
            // merged list in the order of toMerge; the first new item goes to the front.
            PersistentMapContainer prev = null;

            foreach (var pmc in toMerge)
            {
                prev = MergePMC(pmc, containers, prev);
            }
        }

        // Combine local and installation server types - local always takes presedence
        // also update inserted categories to have all objects from both versions
        // This merging process important for:
        // 1) Embellishing standard ini structure and specifying separator pos.
        // 2) Actual needed merging for deep structure updates
        private static void UpdateParameters(PersistentMapContainer container, IList<PersistentMapParam> parameters)
        {
            // Every parameter name in the incoming list fully replaces that name's values on the
            // container, so the merged side wins per name while names it lacks are left alone.
            foreach (var name in parameters.Select(p => p.Name).Distinct())
            {
                // Remove whatever was set by the .ini so that it doesn't duplicate parameter values
                container.Parameters.RemoveAll(p => p.Name == name);
                container.AddParameterCollection(name, parameters.Where(p => p.Name == name).Select(p => p.Value));
            }
        }

        private static PersistentMapContainer MergePMC(PersistentMapContainer pmc, IList<PersistentMapContainer> containers, PersistentMapContainer prev)
        {
            // If this container already exists, then need to update the container's params
            var existingItem = containers.Where(c => c.Title == pmc.Title).SingleOrDefault();
            if (existingItem != null)
            {
                UpdateParameters(existingItem, pmc.Parameters);
                // Each new child goes after the one merged before it, keeping the file's order.
                PersistentMapContainer prevChild = null;
                foreach (var child in pmc.Children)
                    prevChild = MergePMC(child, existingItem.Children, prevChild);
            }
            else // doesn't exist - add it to list
            {
                existingItem = pmc;

                if (prev == null)
                {
                    // Only the first unmatched item goes to the front; later ones follow it.
                    containers.Insert(0, pmc);
                }
                else
                {
                    var index = containers.IndexOf(prev);
                    containers.Insert(index + 1, pmc);
                }
            }
            return existingItem;
        }

        // Manage removal of categories that were removed from the predefs file
        private static void SyncPredefCategories(IList<PersistentMapContainer> containers, IList<PersistentMapContainer> predefCats)
        {
            // Identify candidates for removal as top-level categories present in the current state but not in the predef list
            var removalCandidates = containers.Where(c => c.ContainerType == MapContainerType.CATEGORY && c.IsPredefined
                                                          && !predefCats.Any(p => p.Title == c.Title)).ToList();

            // These categories are no longer predefined
            foreach (var cat in removalCandidates)
                cat.IsPredefined = false;

            // Find the candidates whose nested servers are all predefined
            List<PersistentMapContainer> toRemove = new List<PersistentMapContainer>();

            foreach (var cat in removalCandidates)
            {
                // A category with no servers at all passes All and is removed as well.
                if (cat.Children.Flatten(x => x.Children).Where(x => x.ContainerType == MapContainerType.SERVER).ToList().All(s => s.IsPredefined))
                {
                    toRemove.Add(cat);
                }
            }

            // Categories holding no user servers are removed
            foreach (var cat in toRemove)
            {
                containers.Remove(cat);
            }
        }

        /// <summary>
        /// Remove predefined servers from user dir that are no longer present in Servers_Required.ini.
        /// For example, this would handle removing MAGIC BAZOOKA from the Dev folder if it were removed from the ini.
        /// </summary>
        private static void RemoveUnreferencedPredefs(PersistentMapContainer cat, IList<PersistentMapContainer> predefServers)
        {
            foreach (var childServer in cat.Children.Where(x => x.IsPredefined && x.ContainerType == MapContainerType.SERVER && !predefServers.Any(s => s.Title == x.Title)).ToList())
            {
                cat.Children.Remove(childServer);
            }
        }
        #endregion Methods - Private - Generic Map Container loading

        #region Methods - Private - ini-specific operations

        // Shared code to load an INI section
        // It would be nice to not rely on an INI file, but hell of a lot easier
        // (it's what legacy Geode had)
        private static void LoadOrderedServers(IList<PersistentMapContainer> categories, IniData sysData, IniData usrData)
        {
            GLog.LogInfo("Loading ordered set of servers from INI");

            foreach (var cat in categories)
            {
                // Get all INI IDs, in order, to pull out the attributes
                var sb = new StringBuilder(cat.Title);

                if (cat.Title.EndsWith(ORDER_SUFFIX))
                {
                    // Appending '$' keeps the order key for a category whose own title ends in the
                    // suffix distinct from the key derived for the shorter title.
                    sb.Append('$'); // If someone names a category CLIENTS|DISPLAY_ORDER, this will prevent it from making it not appear. It's a small bug in a stupid corner case though
                }
                sb.Append(ORDER_SUFFIX);

                // Get the list in order
                var serverIDs = new List<string>();

                // usrData is not null here because this method runs only when a user file produced
                // an order section.
                var ordersMapping = usrData[EscapeKey(sb.ToString())];

                if (ordersMapping != null)
                {
                    serverIDs.AddRange(
                        from s in ordersMapping
                        orderby int.Parse(s.Value)
                        select s.KeyName);
                }

                // Next, pull out all of the predefined stuff
                var catMapping = sysData[EscapeKey(cat.Title)];

                if (catMapping != null)
                {
                    // Embed Predefined server IDs that aren't already in the category ahead of the ones specified
                    var remainder = from s in catMapping
                                    orderby s.KeyName
                                    where !serverIDs.Contains(s.Value)
                                    select s.Value;

                    // Predefined server IDs missing from the saved order go in front, sorted by
                    // key name, ahead of the user's ordered IDs.
                    serverIDs.InsertRange(0, remainder);
                }

                // Now process the servers in order
                foreach (var server in serverIDs)
                {
                    // These are the server dictionaries
                    var serverMapping = sysData[server];
                    // An ID found in the machine file is predefined and its machine definition
                    // wins over any user section with the same name.
                    var isPredefined = (serverMapping != null);

                    serverMapping = serverMapping ?? usrData[server];

                    if (serverMapping != null)
                    {
                        var server_kvps = serverMapping.ToDictionary(kv => kv.KeyName, kv => kv.Value);

                        AdjustIniServerValues(server_kvps);

                        var psrv = CreatePersistentContainerFromDict(server_kvps, MapContainerType.SERVER, isPredefined, cat.IsFavorite);

                        cat.Children.Add(psrv);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the parameter <paramref name="key"/> is supported to be used at the Categories level of the ini file 
        /// </summary>
        /// <param name="key">parameter name, case sensitive!</param>
        /// <returns></returns>
        private static bool IsAcceptedCategoryLevelParameterKey(string key) 
        {
            return key == "attribution";
        }

        private static readonly Regex SubcategoryKeyNamePattern = new Regex("sub[0-9]+");
        private static readonly Regex CategoryReferenceKeyNamePattern = new Regex("ref[0-9]+");

        // Load an unordered INI section - can't have servers in representable order
        private static void LoadUnorderedServers(IList<PersistentMapContainer> categories, IniData sysData, IniData usrData, IList<RefCategory> referenceCategories, IList<RefCategory> userRefCategories, bool isRootLevel)
        {
            GLog.LogInfo("Loading unordered servers from INI");

            foreach (var cat in categories)
            {
                // Usually this is set in a previous constructor, but in this case need it here since the loader reads the cat1,cat2... and figures it out
                // This should not be done with the constructor or else it will overrider the value when the category is processed as a subcategory
                cat.IsFavorite = cat.Title == FAVORITES_FOLDER_NAME;

                var subcategories = new List<PersistentMapContainer>();
                var referencedCategories = new List<PersistentMapContainer>();

                var key = EscapeKey(cat.Title);

                // load sys
                var (newSubcategories, newReferencedCategories, newParameters) = LoadCategoryItems(sysData, key, true, cat.IsFavorite, referenceCategories);

                // Category-level parameters are taken only from the machine file and only for root
                // categories.
                if (isRootLevel)
                {
                    // Assign parameters
                    foreach (var parameter in newParameters)
                    {
                        cat.AddParameterValue(parameter.Name, parameter.Value);
                    }
                }
                subcategories.AddRange(newSubcategories);
                referencedCategories.AddRange(newReferencedCategories.Select(c => c.Container).ToList());

                if (usrData != null) // map in the users file too
                {
                    (newSubcategories, newReferencedCategories, _) = LoadCategoryItems(usrData, key, false, cat.IsFavorite, userRefCategories);
                    subcategories.AddRange(newSubcategories);
                    referencedCategories.AddRange(newReferencedCategories.Select(c => c.Container).ToList());
                }

                // Alphabetize
                subcategories.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.Ordinal));

                // Attach results: subcategories must be added before servers
                foreach (var referencedCategory in referencedCategories)
                {
                    cat.Children.Add(referencedCategory);
                }

                foreach (var sub in subcategories)
                {
                    cat.Children.Add(sub);
                }
            }
        }

        /// <summary>
        /// Load servers from an INI source. Assumes they are not specified in the order that they appear in.
        /// </summary>
        private static Tuple<IList<PersistentMapContainer>, IList<RefCategory>, IEnumerable<PersistentMapParam>> LoadCategoryItems(IniData data, string key, bool isPredefined, bool favorite, IList<RefCategory> referenceCategories)
        {
            var servers = new List<PersistentMapContainer>();
            var subCategories = new List<RefCategory>();
            var customParameters = new List<PersistentMapParam>();

            var catMapping = data[key];
            if (catMapping == null)
            {
                return new Tuple<IList<PersistentMapContainer>, IList<RefCategory>, IEnumerable<PersistentMapParam>>(servers, subCategories, customParameters);
            }

            // First process all the keys, ignoring cat1, cat2, etc
            foreach (var item in catMapping)
            {
                if (IsAcceptedCategoryLevelParameterKey(item.KeyName))
                {
                    // Recognized custom parameter
                    customParameters.Add(new PersistentMapParam(item.KeyName, item.Value));
                }
                else if (CategoryReferenceKeyNamePattern.IsMatch(item.KeyName))
                {
                    // Insert the category pointed at into this one (can't just reference the object, as we deep-clone when "Save as..." to make the backing INI)
                    if (int.TryParse(item.Value.Substring(3), out int catRefIdx))
                    {
                        var index = catRefIdx - 1; // Since they are 1 indexed, need to adjust to use in an array

                        // Range check, as users cannot be trusted!
                        if (index >= 0 && index < referenceCategories.Count)
                        {
                            // Marking the category here lets the caller take it out of the root,
                            // and keeps the recursive load below from loading it a second time.
                            referenceCategories[index].IsReferenced = true;
                            subCategories.Add(referenceCategories[index]);
                        }
                    }
                }
                else if (SubcategoryKeyNamePattern.IsMatch(item.KeyName))
                {
                    var subKeyName = EscapeKey(item.Value);
                    var catInstance = data[subKeyName];

                    if (catInstance != null)
                    {
                        var server_kvps = catInstance.ToDictionary(kv => kv.KeyName, kv => kv.Value);

                        // This is a subcategory, fill in those. They are always root (LOCAL).
                        server_kvps["title"] = item.Value;
                        server_kvps["type"] = RemoteProtocol.LOCAL.ToString();

                        var psrv = CreatePersistentContainerFromDict(server_kvps, MapContainerType.CATEGORY, isPredefined, favorite);

                        subCategories.Add(new RefCategory(psrv));
                    }
                }
                else
                {
                    // Any key not matching the other patterns is treated as a server, whose value
                    // names its own section.
                    var serverKeyName = item.Value; // the value is a reference to [~SERVER] where ~ = whatever the ini key name was
                    var serverInstance = data[serverKeyName];

                    if (serverInstance != null)
                    {
                        var server_kvps = serverInstance.ToDictionary(kv => kv.KeyName, kv => kv.Value);
                        // Names starting with "__" are kept for values added by the loader, such
                        // as "__uid" below.
                        if (server_kvps.Any(k => k.Key.StartsWith("__")))
                        {
                            throw new IniParser.Exceptions.ParsingException("Server attributes beginning in '__' are reserved for internal use.");
                        }

                        // This is the only time the UID of a server becomes a parameter
                        server_kvps.Add("__uid", serverKeyName);

                        AdjustIniServerValues(server_kvps);

                        var psrv = CreatePersistentContainerFromDict(server_kvps, MapContainerType.SERVER, isPredefined, favorite);

                        servers.Add(psrv);
                    }
                }
            }

            // Then load the contents of the new subcategories
            LoadUnorderedServers(subCategories.Where(c => !c.IsReferenced).Select(c => c.Container).ToList(), data, null, referenceCategories, null, false);

            return new Tuple<IList<PersistentMapContainer>, IList<RefCategory>, IEnumerable<PersistentMapParam>>(servers, subCategories, customParameters);
        }

        /// <summary>
        /// Create a persistent map container from an ini file
        /// </summary>
        private static PersistentMapContainer CreatePersistentContainerFromDict(IDictionary<string, string> values, MapContainerType t, bool predef, bool favorite)
        {
            var server = new PersistentMapContainer
            {
                ContainerType = t,
                Title = values["title"],
                IsPredefined = predef,
                IsFavorite = favorite,
                Protocol = values["type"],
            };

            // Remove reserved INI keys from dict (won't be loaded as parameters)
            values.Remove("title");
            values.Remove("type");

            // Test whether legacy-format favorite, and if so, parse
            if (server.IsFavorite)
            {
                // Legacy favourite keys such as "fav1", "fav2" become values of one "Favorite"
                // parameter instead of separate parameters.
                var favExpr = new Regex($"^fav\\d+");
                var titles = values.Where(kv => favExpr.IsMatch(kv.Key)).Select(kv => kv.Key).ToList();
                foreach (var title in titles) 
                {
                    server.AddParameterValue("Favorite", values[title]);
                    values.Remove(title);
                }
            }

            // Need a replacement for these categories. They should just become key/value pairs
            // (there are some predefined that use this format, but with switch to INI files it's kind of redundant)
            // Embed quick params into main parameter dictionary directly
            foreach (var item in values)
            {
                server.AddParameterValue(item.Key, item.Value);
            }

            return server;
        }

        /// <summary>
        /// Adjust the INI format for the backend tools.
        /// This removes quotes around the URL.
        /// </summary>
        private static void AdjustIniServerValues(IDictionary<string, string> serverValues)
        {
            if (serverValues.TryGetValue("url", out string url))
            {
                if ((url.StartsWith("\"") && url.EndsWith("\"")) || (url.StartsWith("'") && url.EndsWith("'")))
                {
                    // Only a matching pair of quotes is stripped; "\"a.com\"" becomes "a.com",
                    // while a lone quote is kept. A single-character value that is just a quote is
                    // removed too, giving an empty string.
                    url = url.Substring(1, url.Length - 2); // need to remove quotes for BGIS

                    serverValues["url"] = url;
                }
            }
        }

        /// <summary>
        /// Replaces characters other than letters, digits, '_' and '.' in GEODE INI keys with printable codes
        /// Otherwise ini-parser will break while trying to fetch the key/value
        /// </summary>
        private static string EscapeKey(string key)
        {
            var sb = new StringBuilder();

            foreach (var c in key)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
                else if (c == '_' || c == '.')
                {
                    sb.Append(c);
                }
                else
                {
                    // Each other character becomes '%' plus two hex digits, so a space becomes
                    // "%20" and '|' becomes "%7C"; a character above 255 gives four digits, so
                    // an en dash becomes "%2013".
                    sb.Append('%').Append(((int)c).ToString("X2"));
                }
            }

            return sb.ToString();
        }
        #endregion Methods - Private - ini-specific operations
        #endregion Methods - Private

        /// <summary>
        /// Pairs a category with a flag that records whether some "refN" key has pulled it in under
        /// another category.
        /// </summary>
        class RefCategory
        {
            public bool IsReferenced = false;
            public readonly PersistentMapContainer Container;

            public RefCategory(PersistentMapContainer container)
            {
                Container = container;
            }
        }
    }
}
