/*
 * Exercises the packed course database, covering its file layout and loading, slide encryption
 * under GlobalVars.curGUID, the saving and restoring of a selection map, and the save and load of
 * the editable DBClass. The helpers build a small course tree, point GlobalVars at a fresh
 * temporary data folder and write a packed file in the expected layout. The tests then read back
 * through DBClassPacked, CryptoDataProvider and Cryptology and compare the results with what was
 * written. GlobalVars is static, so each test sets the values it relies on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SchoolSlider.DataModel;
using Voyager.Utils;
using Xunit;

namespace SchoolSlider.Tests
{
    public class PackedDbTests
    {
        static CoursItemPacked course(string title, params CoursItemPacked[] items)
        {
            // Courses carry slideIdx -1, while slides carry their own index.
            return new CoursItemPacked { title = title, slideIdx = -1, slides = new ObservableCollection<CoursItemPacked>(items) };
        }

        static CoursItemPacked slide(int idx)
        {
            // The one-byte thumb equal to the index lets a test check that thumbs survive loading.
            return new CoursItemPacked { title = "slide " + idx, slideIdx = idx, thumb = new byte[] { (byte)idx } };
        }

        /// <summary>
        /// Math: slide 0, Sub (slide 1); Art: slide 2.
        /// </summary>
        static DBClassPacked tree()
        {
            DBClassPacked db = new DBClassPacked();
            // The tree holds six items (Math, slide 0, Sub, slide 1, Art and slide 2), which
            // matches the count of 6 expected from genMap below.
            db.courses = new[] { course("Math", slide(0), course("Sub", slide(1))), course("Art", slide(2)) };
            db.slides = new SlidePacked[3];
            // Positions and sizes stay zero here and are filled in by writePacked.
            db.slidesInfo = new SlideIndexInfo[3];
            for (int i = 0; i < 3; i++)
            {
                db.slides[i] = new SlidePacked { title = "slide " + i, slideIdx = i };
                db.slidesInfo[i] = new SlideIndexInfo { slideIdx = i };
            }
            return db;
        }

        /// <summary>
        /// The data folder becomes a new temporary folder, holding the file lastDBPath names.
        /// </summary>
        static string newDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            GlobalVars.lastDBPath = Path.Combine(folder, "main.xml");
            // An empty file is enough for lastDBPath to name an existing file.
            File.WriteAllText(GlobalVars.lastDBPath, "");
            return folder;
        }

        /// <summary>
        /// Lays the file out as DBClass.StorePacked does: the header, the 64 KiB reserve, then each
        /// slide encrypted, and the header written again with the slides' offsets.
        /// </summary>
        static void writePacked(DBClassPacked db, byte[][] slideData, string fileName)
        {
            using (FileStream fs = File.Create(fileName))
            {
                BinaryWriter writer = new BinaryWriter(fs);
                writer.Write(Utils.Serialize(db));
                // The reserve keeps slide data clear of the header when the header is written
                // again with the offsets and sizes filled in.
                fs.Write(new byte[65536], 0, 65536);
                for (int i = 0; i < slideData.Length; i++)
                {
                    // Each slide is encrypted on its own, and its start and encrypted length are
                    // recorded so that it can be read back alone.
                    byte[] enc = Cryptology.EncryptStream(new MemoryStream(slideData[i]), GlobalVars.curGUID);
                    db.slidesInfo[i].position = fs.Position;
                    db.slidesInfo[i].size = enc.Length;
                    fs.Write(enc, 0, enc.Length);
                }
                // Writing at offset 0 overwrites the first header, and because the file is not
                // truncated, the bytes past the new header stay as they were.
                fs.Seek(0, SeekOrigin.Begin);
                writer.Write(Utils.Serialize(db));
            }
        }

        [Fact]
        public void PackedDatabaseLoadsWithOwnersAndGivesEachSlideBack()
        {
            newDataFolder();
            // The sizes 3, 1000 and 1 put the slides at differing offsets, and the seeded Random
            // gives the same 1000 bytes on every run.
            byte[][] slideData = { new byte[] { 1, 2, 3 }, new byte[1000], new byte[] { 9 } };
            new Random(1).NextBytes(slideData[1]);
            writePacked(tree(), slideData, GlobalVars.currentDataDBFolder + GlobalVars.packedDbName);

            DBClassPacked db = DBClassPacked.loadPacked(GlobalVars.currentDataDBFolder + GlobalVars.packedDbName);
            // The loaded database is made the current one before any slide is fetched through
            // CryptoDataProvider.
            GlobalVars.mainPackedDb = db;

            CoursItemPacked math = db.courses[0];
            CoursItemPacked sub = math.slides[1];
            Assert.Equal(new[] { "Math", "Art" }, new[] { math.title, db.courses[1].title });
            // Loading sets each owner to the parent course: a top-level course has none, slide 0
            // and Sub point to Math, and slide 1 points to Sub, two levels down.
            Assert.Null(math.owner);
            Assert.Same(math, math.slides[0].owner);
            Assert.Same(math, sub.owner);
            Assert.Same(sub, sub.slides[0].owner);
            Assert.Equal(2, sub.slides[0].getLevel());
            // The one-byte thumb written for slide 1 comes back unchanged.
            Assert.Equal(new byte[] { 1 }, sub.slides[0].thumb);
            for (int i = 0; i < slideData.Length; i++)
            {
                // Each slide must decrypt to exactly the bytes written for it.
                Assert.Equal(slideData[i], CryptoDataProvider.getSlide(i));
            }
        }

        [Fact]
        public void DecryptingUnderAnotherPasswordDoesNotGiveThePlainBytes()
        {
            byte[] plain = new byte[100];
            new Random(2).NextBytes(plain);
            byte[] enc = Cryptology.EncryptStream(new MemoryStream(plain), GlobalVars.curGUID);
            Assert.Equal(plain, Cryptology.DecryptStream(new MemoryStream(enc), GlobalVars.curGUID));

            // A wrong password may either throw CryptographicException, leaving other null, or
            // give different bytes, and the assertion holds in both cases.
            byte[] other = null;
            try
            {
                other = Cryptology.DecryptStream(new MemoryStream(enc), "11111111111111111111111111111111");
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual(plain, other);
        }

        [Fact]
        public void SavedSelectionMapIsRestoredIntoAFreshMap()
        {
            DBClassPacked db = tree();
            Dictionary<CoursItemPacked, int> map = new Dictionary<CoursItemPacked, int>();
            db.genMap(map, null);
            Assert.Equal(6, map.Count);
            int value = 0;
            // The distinct values 0 to 5 make any entry restored onto the wrong item show up;
            // ToList copies the keys because the map is changed inside the loop.
            foreach (CoursItemPacked item in map.Keys.ToList())
            {
                map[item] = value++;
            }
            // The root index 1 is saved with the map, and rootCourseIdx is reset to 0 below so
            // that its restoring can be seen.
            string saved = db.saveMapSelection(map, 1);

            GlobalVars.rootCourseIdx = 0;
            Dictionary<CoursItemPacked, int> restored = new Dictionary<CoursItemPacked, int>();
            db.loadMapSelection(saved, restored);

            Assert.Equal(1, GlobalVars.rootCourseIdx);
            Assert.Equal(map, restored);
        }

        [Fact]
        public void MalformedSelectionMapLeavesTopLevelCoursesAtZero()
        {
            DBClassPacked db = tree();
            Dictionary<CoursItemPacked, int> map = new Dictionary<CoursItemPacked, int>();
            db.genMap(map, null);
            // A non-zero value on Art shows whether loading resets it.
            map[db.courses[1]] = 3;

            // Because "x" is not a number, the string is malformed, and the map is expected to end
            // up holding only the two top-level courses at 0, with the other generated entries and
            // the 3 gone.
            db.loadMapSelection("0=1;101=x;", map);

            Assert.Equal(new Dictionary<CoursItemPacked, int> { { db.courses[0], 0 }, { db.courses[1], 0 } }, map);
        }

        [Fact]
        public void SavedDatabaseLoadsWithOwnersAndThumbNamesOnly()
        {
            newDataFolder();
            DBClass db = new DBClass();
            // Thumbs are given as full paths under currentThumbFolder, and the loaded file is
            // expected to keep only their file names.
            CoursItem math = new CoursItem { thumb = GlobalVars.currentThumbFolder + "math.png" };
            CoursItem sub = new CoursItem();
            math.slides.Add(new Slide { thumb = GlobalVars.currentThumbFolder + "s0.png" });
            math.slides.Add(sub);
            db.courses.Add(math);
            Assert.True(db.save());
            // An item the serializer cannot write fails the save and leaves the file as it was.
            math.slides.Add(new System.Threading.SemaphoreSlim(1));
            Assert.False(db.save());

            // Only what the first, successful save wrote is read back, so the semaphore added
            // afterwards is absent.
            DBClass loaded = DBClass.load(GlobalVars.lastDBPath);

            CoursItem loadedMath = loaded.courses[0];
            Assert.Equal("math.png", loadedMath.thumb);
            Assert.Equal("s0.png", ((Slide)loadedMath.slides[0]).thumb);
            // The slides collection holds both Slide and CoursItem objects, hence the casts, and
            // loading sets Sub's owner back to Math.
            Assert.Same(loadedMath, ((CoursItem)loadedMath.slides[1]).owner);
            Assert.Equal(2, loadedMath.slides.Count);
        }
    }
}
