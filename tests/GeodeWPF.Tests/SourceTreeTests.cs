/*
 * Builds the source tree from a machine INI file and a user INI file, written into a fresh temp
 * directory for each test. It checks category order, sub-categories, references across files,
 * server parameters and favourites. Other tests save the tree to XML and read it back, sync a
 * saved tree with a changed machine file, convert a live LocalMapCategory tree to persistent form,
 * and refuse a missing machine file. Dispose removes the directory after each test.
 */
using System;
using System.IO;
using System.Linq;
using GeodeWPF.Model;
using Xunit;

namespace GeodeWPF.Tests
{
    public class SourceTreeTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string machineIni;
        private readonly string userIni;

        public SourceTreeTests()
        {
            Directory.CreateDirectory(dir);
            machineIni = Path.Combine(dir, "Servers_REQUIRED.ini");
            userIni = Path.Combine(dir, "user.ini");
            // cat2 is listed before cat1, yet the tree puts Shared before Imagery, so key order
            // rather than line order decides. sub1 nests a category, ref1 points at a [Categories]
            // key, and the quotes around Tiles' url are stripped on load.
            File.WriteAllText(machineIni, @"[Geode]
DefaultSource=Tiles
[Categories]
cat2=Imagery
cat1=Shared
[Shared]
server1=WfsRoads
[Imagery]
attribution=Imagery providers
server1=Tiles
server2=Wms
sub1=Elevation
ref1=cat1
[Elevation]
server1=Wcs
[Tiles]
title=Tiles
type=OSM
url=""http://{s[a-b]}.127.0.0.1/{z}/{x}/{y}.png""
[Wms]
title=Weather
type=WMS
url=http://127.0.0.1/wms
[Wcs]
title=Heights
type=WCS
url=http://127.0.0.1/wcs
[WfsRoads]
title=Roads
type=WFS
url=http://127.0.0.1/wfs
");
            // The user's cat1 and cat2 come before the machine categories in the tree. fav1 names
            // a favourite by server title, and MyMap's type becomes its protocol.
            File.WriteAllText(userIni, @"[Categories]
cat1=Favorites
cat2=Mine
[Favorites]
server1=MyTiles
[Mine]
server1=MyMap
[MyTiles]
title=My tiles
type=XYZ
url=http://127.0.0.1/t
fav1=Roads
[MyMap]
title=Keys
type=GoogleMapTiles
url=http://127.0.0.1/maptiles
");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MachineAndUserFilesMakeTheTree()
        {
            var tree = IniPersistenceModel.Load(machineIni, userIni, out string defaultSource);
            Assert.Equal("Tiles", defaultSource);
            // User categories come first, then machine ones, each group in key order.
            Assert.Equal(new[] { "Favorites", "Mine", "Shared", "Imagery" }, tree.Select(c => c.Title));

            PersistentMapContainer imagery = tree.Single(c => c.Title == "Imagery");
            // Categories from the machine file are predefined; the user's are not.
            Assert.True(imagery.IsPredefined);
            Assert.Equal("Imagery providers", imagery.GetParameterValue<string>("attribution"));
            // sub-categories and referenced categories come first, then the servers by title
            Assert.Equal(new[] { "Elevation", "Shared", "Tiles", "Weather" }, imagery.Children.Select(c => c.Title));
            Assert.Equal("Heights", imagery.Children[0].Children.Single().Title);
            // ref1 is the machine file's cat1, whatever the user file adds in front
            Assert.Equal("Roads", imagery.Children[1].Children.Single().Title);
            PersistentMapContainer tiles = imagery.Children[2];
            Assert.Equal(MapContainerType.SERVER, tiles.ContainerType);
            Assert.Equal("OSM", tiles.Protocol);
            Assert.Equal("http://{s[a-b]}.127.0.0.1/{z}/{x}/{y}.png", tiles.GetParameterValue<string>("url"));
            Assert.Equal("Tiles", tiles.GetParameterValue<string>("__uid"));

            PersistentMapContainer favorites = tree.Single(c => c.Title == "Favorites");
            // Both the user category and its server come out as favourites, and the server's fav1
            // value lands in its Favorite parameter.
            Assert.True(favorites.IsFavorite);
            Assert.False(favorites.IsPredefined);
            PersistentMapContainer myTiles = favorites.Children.Single();
            Assert.True(myTiles.IsFavorite);
            Assert.Equal("Roads", myTiles.GetParameterValue<string>("Favorite"));
            // tree[1] is the user's cat2, Mine, whose MyMap server takes GoogleMapTiles from its
            // type.
            Assert.Equal("GoogleMapTiles", tree[1].Children.Single().Protocol);

            // a user category may reference a machine category too, and its title may hold any
            // character of a file saved as UTF-8
            File.WriteAllText(userIni, "[Categories]\ncat1=Maps \u2013 mine\n[Maps%20%2013%20mine]\nref1=cat1\n", System.Text.Encoding.UTF8);
            tree = IniPersistenceModel.Load(machineIni, userIni, out _);
            Assert.Equal("Maps \u2013 mine", tree[0].Title);
            // The user category's ref1 resolves to the machine file's cat1, Shared, whose only
            // server is Roads.
            Assert.Equal("Roads", tree[0].Children.Single().Children.Single().Title);
        }

        [Fact]
        public void SavedTreeIsReadBackAndSyncedWithTheMachineFile()
        {
            var tree = IniPersistenceModel.Load(machineIni, userIni, out _);
            string saved = Path.Combine(dir, "user", "SourceTree.xml");
            // The path points into a "user" sub-directory that does not exist yet, and SaveTree
            // still succeeds.
            IniPersistenceModel.SaveTree(saved, tree);
            var back = IniPersistenceModel.LoadSavedTree(saved);
            Assert.Equal(tree.Select(c => c.Title), back.Select(c => c.Title));
            Assert.Equal("Keys", back[1].Children.Single().Title);
            // A missing saved file yields null rather than an exception.
            Assert.Null(IniPersistenceModel.LoadSavedTree(Path.Combine(dir, "none.xml")));

            // the machine file drops the Weather server; the user's own sources stay
            File.WriteAllText(machineIni, File.ReadAllText(machineIni).Replace("server2=Wms\r\n", "").Replace("server2=Wms\n", ""));
            // Sync updates the saved tree's predefined items from the machine file and reports
            // DefaultSource again.
            IniPersistenceModel.SyncPredefinedItems(machineIni, back, out string defaultSource);
            Assert.Equal("Tiles", defaultSource);
            PersistentMapContainer imagery = back.Single(c => c.Title == "Imagery");
            Assert.DoesNotContain(imagery.Children, c => c.Title == "Weather");
            Assert.Contains(imagery.Children, c => c.Title == "Tiles");
            Assert.Equal("Keys", back.Single(c => c.Title == "Mine").Children.Single().Title);
        }

        [Fact]
        public void LiveTreeIsSavedInTheFormItIsReadBackIn()
        {
            var root = new LocalMapCategory("Mine");
            var sub = new LocalMapCategory("Sub") { IsFavorite = true };
            root.AddChild(sub);
            sub.AddChild(new LocalMapCategory("Leaf"));
            // ToPersistent gives a live category protocol LOCAL and type CATEGORY, and keeps
            // IsFavorite and the children.
            PersistentMapContainer pmc = IniPersistenceModel.ToPersistent(root);
            string saved = Path.Combine(dir, "tree.xml");
            IniPersistenceModel.SaveTree(saved, new[] { pmc });

            PersistentMapContainer back = IniPersistenceModel.LoadSavedTree(saved).Single();
            Assert.Equal("Mine", back.Title);
            Assert.Equal("LOCAL", back.Protocol);
            Assert.Equal(MapContainerType.CATEGORY, back.ContainerType);
            Assert.True(back.Children.Single().IsFavorite);
            Assert.Equal("Leaf", back.Children.Single().Children.Single().Title);
            // The info text for the sub-category includes its title.
            Assert.Contains("Sub", MainViewModel.GetInfoText(sub));
        }

        [Fact]
        public void MissingMachineFileIsRefused()
        {
            // Without the machine file, Load throws ApplicationException even though the user file
            // exists.
            Assert.Throws<ApplicationException>(() => IniPersistenceModel.Load(Path.Combine(dir, "missing.ini"), userIni, out _));
        }
    }
}
