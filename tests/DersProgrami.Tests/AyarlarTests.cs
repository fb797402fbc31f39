/*
 * Tests the settings form's export and import and its dark-mode cards, plus
 * ImprovementSuiteService's record link check, draft publishing with undo, and performance
 * summary. Private members are reached by reflection: a nested payload type, the cards field, the
 * protected mouse handlers, and static methods called through TestData.Call. Most tests begin with
 * TestData.Reset, so the shared DataService reads an empty data folder.
 */
using System.Reflection;
using System.Text.Json;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    public class AyarlarTests
    {
        private static readonly ImprovementSuiteService Suite = ImprovementSuiteService.Instance;

        /// <summary>
        /// Numbers follow position, so Students("x", "y") gives 100 and 101, both in class 9-A.
        /// </summary>
        private static List<Student> Students(params string[] names) =>
            names.Select((n, i) => new Student { Name = n, Number = 100 + i, ClassName = "9-A" }).ToList();

        [Fact]
        public void ExportedFileImportsBackAndAChangedByteIsRefused()
        {
            var payload = Activator.CreateInstance(typeof(AyarlarForm).GetNestedType("TumVeriler", BindingFlags.NonPublic)!)!;
            payload.GetType().GetProperty("Students")!.SetValue(payload, Students("Ece Arslan"));
            var envelope = TestData.Call(typeof(AyarlarForm), "BuildSecureExportEnvelope", payload);
            var raw = JsonSerializer.Serialize(envelope, envelope.GetType(), new JsonSerializerOptions { WriteIndented = true });

            // Reflection writes the two out values back into slots 1 and 2: the parsed data and
            // the message.
            var args = new object[] { raw, null!, null! };
            Assert.True((bool)TestData.Call(typeof(AyarlarForm), "TryParseImportedData", args));
            var students = (List<Student>)args[1].GetType().GetProperty("Students")!.GetValue(args[1])!;
            Assert.Equal("Ece Arslan", Assert.Single(students).Name);

            var base64 = (string)envelope.GetType().GetProperty("PayloadBase64")!.GetValue(envelope)!;
            // One character ten places into the Base64 payload is swapped, A for B or anything
            // else for A, so the text always differs. The import must then refuse it, leave the
            // data null and give a message.
            var at = raw.IndexOf(base64, StringComparison.Ordinal) + 10;
            var changed = raw.Substring(0, at) + (raw[at] == 'A' ? 'B' : 'A') + raw.Substring(at + 1);
            args = new object[] { changed, null!, null! };
            Assert.False((bool)TestData.Call(typeof(AyarlarForm), "TryParseImportedData", args));
            Assert.Null(args[1]);
            Assert.Contains("bütünlük", (string)args[2]);
        }

        [Fact]
        public void CardLeftInDarkMode_KeepsTheDarkColours()
        {
            TestData.Reset();
            var settings = DataService.Instance.AppSettings;
            settings.UseDarkMode = true;
            DataService.Instance.AppSettings = settings;
            using var form = new AyarlarForm();
            var card = ((List<Panel>)typeof(AyarlarForm).GetField("cards", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form))[0];
            var surface = card.Controls.OfType<Panel>().Single(p => Equals(p.Tag, "CardSurface"));

            // Calling the protected hover handlers by reflection plays a pointer passing over the
            // card; afterwards the inner surface must be back on the dark colour.
            TestData.Call(card, "OnMouseEnter", EventArgs.Empty);
            TestData.Call(card, "OnMouseLeave", EventArgs.Empty);

            Assert.Equal(Color.FromArgb(37, 43, 53).ToArgb(), surface.BackColor.ToArgb());
        }

        [Fact]
        public void ConsistencyCheckFindsStudentInMissingClass()
        {
            TestData.Reset();
            var data = DataService.Instance;
            data.Classes = new List<ClassRoom> { new() { Name = "9-A" } };
            var students = Students("Ece Arslan", "Can Öztürk");
            // Only the second student points at a class that does not exist, so exactly one
            // problem is expected, naming both that student and the missing class.
            students[1].ClassName = "11-Z";
            data.Students = students;

            var problem = Assert.Single(Suite.FindRecordLinkProblems());
            Assert.Contains("Can Öztürk", problem);
            Assert.Contains("'11-Z' sınıfı yok", problem);
        }

        [Fact]
        public void PublishedDraftAndUndoBringStudentsBack()
        {
            TestData.Reset();
            var data = DataService.Instance;
            data.Students = Students("Eski");
            var drafts = Path.Combine(TestData.Folder, "drafts", "ogrenci_form");
            Directory.CreateDirectory(drafts);
            File.WriteAllText(Path.Combine(drafts, "20240101_090000.json"), JsonSerializer.Serialize(Students("Eski taslak")));
            File.WriteAllText(Path.Combine(drafts, "20240102_090000.json"), JsonSerializer.Serialize(Students("Taslak 1", "Taslak 2")));

            // Publishing takes the later of the two drafts, so the students become its two entries
            // rather than the older single one.
            Assert.True(Suite.PublishLatestDraft("ogrenci_form", "ogrenciler.json", out _));
            Assert.Equal(new[] { "Taslak 1", "Taslak 2" }, data.Students.Select(s => s.Name));

            data.Students = Students("Yanlış değişiklik");
            // The undo payload is the file content as it stood before the wrong change, i.e. the
            // published draft. Writing it back restores those students, and a second undo finds
            // nothing left.
            Assert.True(Suite.TryUndo("ogrenciler", out var payload, out _));
            data.WriteFileAtomic(data.GetDataPath("ogrenciler.json"), payload, backupBeforeOverwrite: true);
            Assert.Equal(new[] { "Taslak 1", "Taslak 2" }, data.Students.Select(s => s.Name));
            Assert.False(Suite.TryUndo("ogrenciler", out _, out _));
        }

        [Fact]
        public void PerformanceSummaryGivesP95AndHottestOperation()
        {
            TestData.Reset();
            // The metrics are eighteen Nöbetler timings of 1 to 18 ms, two Sınavlar timings, and
            // one line with no separator; the count of 20 shows that line is skipped.
            var lines = Enumerable.Range(1, 18).Select(i => $"Nöbetler;{i}").Concat(new[] { "Sınavlar;100", "bozuk satır", "Sınavlar;90" });
            File.WriteAllLines(PerformanceService.MetricsFilePath, lines);

            var summary = Suite.BuildPerformanceSummary();
            Assert.Contains("Ölçüm sayısı: 20", summary);
            // Sorted, the 20 values end 17, 18, 90, 100, and the 19th is 90, matching a
            // nearest-rank P95 at 0.95 × 20 = 19. Sınavlar leads both by total (190 against 171)
            // and by largest value.
            Assert.Contains("P95: 90 ms", summary);
            Assert.Contains("Maksimum: 100 ms", summary);
            Assert.Contains("En sıcak işlem: Sınavlar", summary);
        }
    }
}
