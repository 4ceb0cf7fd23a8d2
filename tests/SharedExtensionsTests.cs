/*
 * Tests the SharedExtensions helpers, each test on its own: registry access in both views,
 * TimeSpanFormatter, XML and raw-byte serialisation, parsing that falls back to a default, string
 * checks and shaping, DES, waits that end on a global signal, and reader-writer and file locks.
 * The registry test removes its key in a finally block. The lock test turns lock tracing on only
 * around the writer it inspects. The expected values here define the behaviour the helpers must
 * keep.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SharedExtensions;
using Xunit;

namespace Tests
{
    public class SharedExtensionsTests
    {
        /// <summary>
        /// Sequential layout fixes the field order for GetBytes and GetObject. With default
        /// packing, an int followed by a short marshals to 8 bytes, the short being padded to 4, so
        /// the 2-byte array at the end is too short.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Point { public int X; public short Y; }

        public class Entry { public string Name; public int Number; }

        [Fact]
        public void RegistryRoundTripsInBothViews()
        {
            // The path includes the hive name because Registry64 and Registry32 take full key
            // paths, as Registry.GetValue does.
            const string Key = @"HKEY_CURRENT_USER\SOFTWARE\SharedExtensionsTests";
            try
            {
                Registry64.SetValue(Key, "Server", "metasrv", RegistryValueKind.String);
                // Written and read back through the 32-bit view. The two lines below check that
                // the default is returned both for a missing value and for a missing key.
                Registry32.SetValue(Key, "Port", 9980, RegistryValueKind.DWord);

                Assert.Equal("metasrv", Registry64.GetValue(Key, "Server", null));
                Assert.Equal(9980, Registry32.GetValue(Key, "Port", null));
                Assert.Equal("none", Registry64.GetValue(Key, "Missing", "none"));
                Assert.Equal("none", Registry32.GetValue(Key + @"\Missing", "Server", "none"));
            }
            finally
            {
                // Passing false means no error is raised if the key was never created, for example
                // when the first SetValue failed.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SharedExtensionsTests", false);
            }
        }

        [Fact]
        public void TimeSpanFormatterShowsDaysOnlyOverADayAndADashAtTheLimit()
        {
            var Formatter = new TimeSpanFormatter();

            // Under one day no day part is shown; from one day up it is prefixed as "2.", and the
            // "c2" cases expect one day to print in full and minus two days to print as a bare
            // dash.
            Assert.Equal("05:04:03", string.Format(Formatter, "{0:c}", new TimeSpan(5, 4, 3)));
            Assert.Equal("2.05:04:03", string.Format(Formatter, "{0:c}", new TimeSpan(2, 5, 4, 3)));
            Assert.Equal("1.00:00:00", string.Format(Formatter, "{0:c2}", TimeSpan.FromDays(1)));
            Assert.Equal("-", string.Format(Formatter, "{0:c2}", TimeSpan.FromDays(-2)));
        }

        [Fact]
        public void SerialisationRoundTrips()
        {
            var Original = new Entry { Name = "Anna", Number = 42 };

            var FromString = (Entry)new MemoryStream(Encoding.UTF8.GetBytes(Original.ToXML())).ToObject(typeof(Entry));
            var FromBytes = (Entry)Original.ToXML(true).ToObject(typeof(Entry));
            Assert.Equal(new[] { "Anna", "Anna" }, new[] { FromString.Name, FromBytes.Name });
            Assert.Equal(42, FromBytes.Number);

            var Table = new DataTable("Contacts");
            Table.Columns.Add("Name");
            Table.Rows.Add("Anna");
            var Copy = new DataTable();
            // DataTable.ReadXml cannot infer a schema, so this only succeeds if ToXML writes the
            // table's schema along with its rows.
            Copy.ReadXml(new StringReader(Table.ToXML()));
            Assert.Equal("Anna", Copy.Rows[0]["Name"]);

            // Y is negative so the test also checks that the sign of the short survives the copy
            // to bytes and back.
            var Point = (Point)new Point { X = 7, Y = -3 }.GetBytes().GetObject(typeof(Point));
            Assert.Equal(7, Point.X);
            Assert.Equal(-3, Point.Y);
            // Two bytes are fewer than Point needs, and GetObject is expected to return null for
            // that rather than throw.
            Assert.Null(new byte[2].GetObject(typeof(Point)));
            Assert.Equal("Grüße", Encoding.UTF8.GetBytes("Grüße").GetString());
        }

        [Fact]
        public void ParsingFallsBack()
        {
            // Parsing failures fall back to 0, false or DateTime.MinValue instead of throwing.
            // 1.5.ToString() uses the current culture, which keeps the round trip consistent
            // whatever the decimal separator is.
            Assert.Equal(42, "42".ToInt32());
            Assert.Equal(0, "4x".ToInt32());
            Assert.Equal(1.5, 1.5.ToString().ToDouble());
            Assert.Equal(0, "n/a".ToDouble());
            Assert.True("True".ToBoolean());
            Assert.True("1".ToBoolean());
            // Only "True" and "1" count as true; "yes" is expected to give false.
            Assert.False("yes".ToBoolean());
            // Day.month.year and month/day/two-digit-year are accepted, while the ISO form
            // year-month-day is expected to fall back to MinValue.
            Assert.Equal(new DateTime(2026, 12, 24), "24.12.2026".ToDateTime());
            Assert.Equal(new DateTime(2026, 12, 24), "12/24/26".ToDateTime());
            Assert.Equal(DateTime.MinValue, "2026-12-24".ToDateTime());
        }

        [Fact]
        public void TextTests()
        {
            Assert.True("anna.berger@example.com".IsMailAddress());
            Assert.False("https://www.example.com".IsMailAddress());
            Assert.True("https://www.example.com".IsURL());
            Assert.False("a@b.de".IsURL());
            Assert.True("Trigger:Call".IsTrigger());
            Assert.True("+49 (711) 123-456".IsPhoneNumber());
            Assert.True("0711/123456".IsPhoneNumber());
            // The test expects digits alone to be refused, while the same digits with a leading 0
            // or a "+" and separators are accepted.
            Assert.False("711123456".IsPhoneNumber());
            Assert.True("-123".IsNumeric());
            Assert.False("12a".IsNumeric());
            Assert.True(Guid.NewGuid().ToString().IsGUID());
            Assert.True("QW5uYQ==".IsBase64());
            Assert.False("Anna!".IsBase64());
            // The placeholder "*empty*" counts as empty, but "00" does not count as zero here.
            Assert.True("*empty*".IsZeroOrEmpty());
            Assert.False("00".IsZeroOrEmpty());
            // IsOneOf ignores case by default; passing StringComparer.Ordinal makes case count.
            Assert.True("Contact".IsOneOf("individual", "CONTACT"));
            Assert.False("Contact".IsOneOf(StringComparer.Ordinal, "CONTACT"));
            Assert.True(((object)3).IsOneOf(1, 3));
            Assert.True("c anna".StartsWithOneOf(StringComparison.Ordinal, "p ", "c "));
            Assert.True("Anna Berger".ContainsOneOf("x", "BERG"));
            // ContainsOneOf has to work for lists of int, string and long; it is true as soon as
            // any one given value is in the list.
            Assert.True(new List<int> { 1, 2 }.ContainsOneOf(5, 2));
            Assert.True(new List<string> { "a" }.ContainsOneOf("a"));
            Assert.True(new List<long> { 4L }.ContainsOneOf(4L));
            Assert.True("Anna".Contains("NN", StringComparison.OrdinalIgnoreCase));
            // An empty search string gives false here, unlike string.Contains, which finds the
            // empty string in any string.
            Assert.False("Anna".Contains(string.Empty, StringComparison.OrdinalIgnoreCase));
            // The third argument decides whether the bounds themselves count: 5 lies within 1 to 5
            // inclusive but not exclusive.
            Assert.True(5.IsBetween(1, 5, true));
            Assert.False(5.IsBetween(1, 5, false));
        }

        [Fact]
        public void TextShaping()
        {
            // The bool overload with true ignores case, like OrdinalIgnoreCase; with false only
            // the exact "A" is replaced.
            Assert.Equal("x-b-x", "a-b-A".Replace("a", "x", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("x-b-x", "a-b-A".Replace("a", "x", true));
            Assert.Equal("a-b-x", "a-b-A".Replace("A", "x", false));
            Assert.Equal("An", "Anna".Left(2));
            // Asking for more characters than the string holds returns the whole string instead of
            // throwing.
            Assert.Equal("Anna", "Anna".Left(9));
            Assert.Equal("na", "Anna".Right(2));
            // The string overload of TrimStart removes a leading prefix: "0049123" becomes "49123"
            // and then "123".
            Assert.Equal("123", "0049123".TrimStart("00", StringComparison.Ordinal).TrimStart("49", StringComparison.Ordinal));
            // Without the flag, the cut at 6 characters ("Anna B") is expected to run on to the
            // end of the word; with true it cuts at exactly 6.
            Assert.Equal("Anna Berger...", "Anna Berger from Sales".Ellipsis(6));
            Assert.Equal("Anna B...", "Anna Berger".Ellipsis(6, true));
            // Lower-cases the text, turns the space and colon into hyphens and drops the brackets.
            Assert.Equal("my-class-name", "My Class:[Name]".ToClassName());
            // The "|" is turned into a NUL character first, so this checks that NUL is removed as
            // an illegal character.
            Assert.Equal("ab.txt", "a|b.txt".Replace("|", "\0").RemoveIllegalCharacters());
            // The directory part of the path is expected to be removed from the message. EndsWith
            // is used because the result may carry more text before it.
            Assert.EndsWith("Missing phonebook.csv", new Exception(@"Missing C:\Work\phonebook.csv").RemoveExceptionPath());
            Assert.Equal("Grüße", "Grüße".EncodeISO8859().DecodeISO8859());
            Assert.Equal("R3L832U=", "Grüße".EncodeISO8859AsBase64());
            var Table = new DataTable();
            Table.Columns.Add("Name");
            Table.Rows.Add("Anna <b>& Bernd</b>");
            // The first row comes from the column names, and the cell text is HTML-encoded, so the
            // markup inside the cell stays inert.
            Assert.Equal("<table class=\"List\"><tr class=\"List\"><td>Name</td></tr><tr class=\"List\"><td>Anna &lt;b&gt;&amp; Bernd&lt;/b&gt;</td></tr></table>", ExtensionMethods.ToHtmlTable(Table));
            // A specific culture maps to its neutral parent: "de-AT" becomes "de".
            Assert.Equal("de", new System.Globalization.CultureInfo("de-AT").ToTopCulture().Name);
            // Negative values are clamped to 0 rather than made absolute.
            Assert.Equal(0, (-5L).ToPositive());
            // Pairs each parameter name of Dictionary.Add, key and value, with the given argument.
            Assert.Equal("key:a value:2", ExtensionMethods.GetParameterInfo(typeof(Dictionary<string, int>).GetMethod("Add"), "a", 2));

            var Target = new Dictionary<string, int> { ["a"] = 1 };
            // AddRange keeps keys that are already present: "a" stays 1, "b" is added, and the
            // duplicate raises no error.
            Target.AddRange(new Dictionary<string, int> { ["a"] = 9, ["b"] = 2 });
            Assert.Equal(new[] { 1, 2 }, new[] { Target["a"], Target["b"] });
        }

        [Fact]
        public void DESRoundTripsAndRefusesShortKeys()
        {
            // "MetaServices" gives 12 ASCII bytes and is accepted; the 7-byte key below is
            // expected to throw ArgumentException, being shorter than DES's 8-byte key.
            byte[] Key = Encoding.ASCII.GetBytes("MetaServices");
            string Encrypted = "Anna Berger".EncryptDES(Key);

            Assert.NotEqual("Anna Berger", Encrypted);
            Assert.Equal("Anna Berger", Encrypted.DecryptDES(Key));
            Assert.Throws<ArgumentException>(() => "Anna".EncryptDES(new byte[7]));
        }

        [Fact]
        public void WaitsEndWhenAllThreadsAreSignalled()
        {
            var Event = new AutoResetEvent(false);
            bool Triggered = false;
            // Both threads would block for 20 seconds unless SignalAllThreads ends their wait
            // early.
            var Sleeper = new Thread(() => Thread.CurrentThread.SleepOrExit(20000));
            var Waiter = new Thread(() => Event.WaitOrExit(out Triggered, 20000));
            Sleeper.Start();
            Waiter.Start();

            // The signal is repeated every 20 ms because a thread may not be waiting yet when it
            // is first sent. The 10-second deadline is below the 20-second waits, so threads that
            // end before it must have been woken.
            var Deadline = DateTime.Now.AddSeconds(10);
            while ((Sleeper.IsAlive || Waiter.IsAlive) && DateTime.Now < Deadline)
            {
                WaitHandlesExtensionMethods.SignalAllThreads();
                Thread.Sleep(20);
            }

            Assert.False(Sleeper.IsAlive || Waiter.IsAlive);
            Assert.True(Triggered);
            // With no signal, a 10 ms wait on an unset event times out and returns false.
            Assert.False(new AutoResetEvent(false).WaitOrExit(10));
        }

        [Fact]
        public void WriterLocksHoldOffOthersUntilDisposed()
        {
            var LockSlim = new ReaderWriterLockSlim();
            // With tracing on, each Lock records itself in LocksTable under a tuple whose second
            // item is its name and third its type; Dispose removes the entry.
            WaitHandlesExtensionMethods.TraceLocks = true;
            var Writer = new Lock(LockSlim, LockType.Writer, Name: "Phonebook");
            Assert.Contains(WaitHandlesExtensionMethods.LocksTable.Keys, Key => Key.Item2 == "Phonebook" && Key.Item3 == "Writer");
            // The reader must run on another thread: the default ReaderWriterLockSlim allows no
            // recursion, so the same thread would throw LockRecursionException instead of timing
            // out.
            Assert.Throws<TimeoutException>(() => RunOnOtherThread(() => new Lock(LockSlim, LockType.Reader, 100).Dispose()));
            Writer.Dispose();
            WaitHandlesExtensionMethods.TraceLocks = false;
            Assert.DoesNotContain(WaitHandlesExtensionMethods.LocksTable.Keys, Key => Key.Item2 == "Phonebook");
            // Once the writer is disposed, an upgradable read lock has to be taken within its 100
            // ms timeout.
            RunOnOtherThread(() => new Lock(LockSlim, LockType.UpgradableReader, 100).Dispose());

            bool Entered = false;
            // FileLock keys on the file name without regard to case, so "PHONEBOOK.CSV" on the
            // other thread has to wait while this lock is held.
            var FileLock = new FileLock("phonebook.csv");
            var Release = new ManualResetEvent(false);
            var Other = new Thread(() => { using (new FileLock("PHONEBOOK.CSV")) { Entered = true; Release.WaitOne(); } });
            // Third is started only after Other holds the lock and waits on Release, so Third must
            // block until Release is set.
            var Third = new Thread(() => new FileLock("phonebook.csv").Dispose());
            Other.Start();
            Assert.False(Other.Join(200));
            FileLock.Dispose();
            Assert.True(SpinWait.SpinUntil(() => Entered, 5000));
            Third.Start();
            Assert.False(Third.Join(200));
            Release.Set();
            Assert.True(Other.Join(5000) && Third.Join(5000));
        }

        /// <summary>
        /// Runs the action on a new thread, waits for it, and rethrows any exception on the
        /// caller's thread so that Assert.Throws can see it.
        /// </summary>
        private static void RunOnOtherThread(Action Action)
        {
            Exception Error = null;
            var Other = new Thread(() => { try { Action(); } catch (Exception e) { Error = e; } });
            Other.Start();
            Other.Join();
            if (Error != null)
                throw Error;
        }
    }
}
