/*
 * Checks how FenvavoService handles photos. The tests cover filtering and sorting by patient,
 * tags, comment and dates, merging or clearing tags and comments, and deleting a photo together
 * with its files and tags no other photo uses. They also cover moving an imported photo onto a
 * patient who already has a file of that name, rotating a photo with its thumbnail, the allowed
 * import extensions, and arrange and sort settings saved per view. Photos are seeded through
 * TestProfile.AddPhoto, where the arguments after the date are a comment and then tag names, and
 * results are compared by file name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using lorvenor.fenvavo.data.access;
using Xunit;

namespace lorvenor.fenvavo.tests
{
    public class PhotoTests
    {
        /// <summary>
        /// Projecting to file names lets the assertions compare both which photos come back and in
        /// what order.
        /// </summary>
        private static string[] Names(System.Collections.Generic.IEnumerable<PatientImage> images)
        {
            return images.Select(image => image.FileName).ToArray();
        }

        [Fact]
        public void PhotosAreFilteredByPatientTagsCommentAndDatesAndSorted()
        {
            using (var profile = new TestProfile())
            {
                var anna = profile.AddPatient("Anna", "Smith");
                var john = profile.AddPatient("John", "Doe");
                profile.AddPhoto(anna, "a.jpg", new DateTime(2020, 1, 1), "Before surgery", "Scar", "Nose");
                profile.AddPhoto(anna, "b.jpg", new DateTime(2020, 6, 1), "day 3", "after");
                profile.AddPhoto(anna, "c.jpg", new DateTime(2021, 1, 1));
                profile.AddPhoto(john, "d.jpg", new DateTime(2020, 3, 1), null, "Scar");
                // The photo without a patient is left out of the date filter below even though its
                // date is in range. It is found only through GetImportedImages.
                profile.AddPhoto(null, "e.jpg", new DateTime(2020, 3, 2));

                Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg" }, Names(FenvavoService.GetPatientImages(anna.PatientId)));
                Assert.Equal(new[] { "c.jpg", "b.jpg", "a.jpg" }, Names(FenvavoService.GetPatientImages(anna.PatientId, sortAscending: false)));
                // Tag matching ignores case and any one listed tag is enough. Results across
                // patients come in ascending date order: a, then d, then b.
                Assert.Equal(new[] { "a.jpg", "d.jpg", "b.jpg" }, Names(FenvavoService.GetPatientImages(tags: new[] { "SCAR", "After" })));
                Assert.Equal(new[] { "a.jpg" }, Names(FenvavoService.GetPatientImages(comment: "SURGERY")));
                // The range drops a and c, leaving d before b in date order.
                Assert.Equal(new[] { "d.jpg", "b.jpg" }, Names(FenvavoService.GetPatientImages(startDate: new DateTime(2020, 2, 1), endDate: new DateTime(2020, 12, 31))));
                Assert.Equal(new[] { "e.jpg" }, Names(FenvavoService.GetImportedImages(true)));
                // Ordinal ordering puts upper-case names before lower-case ones, giving Nose,
                // Scar, after. GetTags(null) counts the three distinct tags, because Scar is
                // shared between two photos.
                Assert.Equal(new[] { "Nose", "Scar", "after" }, FenvavoService.GetTags(anna.PatientId).Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(3, FenvavoService.GetTags(null).Count());
            }
        }

        [Fact]
        public void TagsAndCommentAreMergedOrCleared()
        {
            using (var profile = new TestProfile())
            {
                var image = profile.AddPhoto(profile.AddPatient("Anna", "Smith"), "a.jpg", DateTime.Today, "day 3", "after");

                // With false, the new comment is appended after a space and the tags are added to
                // the existing ones. "after " with its trailing space merges with the existing
                // after tag instead of becoming a second tag.
                FenvavoService.SetPatientImageTagsAndComment(image.PatientImageId, "healed", new[] { "ok", "after " }, false);
                var merged = FenvavoService.GetPatientImageById(image.PatientImageId);
                Assert.Equal("day 3 healed", merged.Comment);
                Assert.Equal(new[] { "after", "ok" }, merged.Tags.Select(t => t.Name).OrderBy(n => n));

                // With true, the comment replaces the old one and the null tag list clears every
                // tag. The unused tags then disappear from GetTags as well.
                FenvavoService.SetPatientImageTagsAndComment(image.PatientImageId, "clean", null, true);
                var cleared = FenvavoService.GetPatientImageById(image.PatientImageId);
                Assert.Equal("clean", cleared.Comment);
                Assert.Empty(cleared.Tags);
                Assert.Empty(FenvavoService.GetTags(null));
                Assert.True(FenvavoService.IsAnyImageCommented(new[] { image.PatientImageId }));
                Assert.False(FenvavoService.IsAnyImageTagged(new[] { image.PatientImageId }));
            }
        }

        [Fact]
        public void DeletedPhotoTakesItsFilesAndUnsharedTags()
        {
            using (var profile = new TestProfile())
            {
                var patient = profile.AddPatient("Anna", "Smith");
                var deleted = profile.AddPhoto(patient, "a.jpg", DateTime.Today, null, "Scar", "Nose");
                profile.AddPhoto(patient, "b.jpg", DateTime.Today, null, "Scar");

                // Nose was used only by the deleted photo, so it is removed, while Scar survives
                // because b.jpg still carries it.
                FenvavoService.DeletePatientImage(deleted.PatientImageId);

                Assert.False(File.Exists(deleted.FullPath));
                Assert.False(File.Exists(deleted.ThumbnailPath));
                Assert.Equal(new[] { "b.jpg" }, Names(FenvavoService.GetPatientImages(patient.PatientId)));
                using (var db = FenvavoDbService.GetDb())
                {
                    Assert.Equal(new[] { "Scar" }, db.Set<Tag>().Select(t => t.Name).ToArray());
                }

                // Deleting the patient removes the last photo using Scar, so no tags remain.
                FenvavoService.DeletePatient(FenvavoService.GetPatient(patient.PatientId));
                Assert.Empty(FenvavoService.GetTags(null));
            }
        }

        [Fact]
        public void ImportedPhotoMovesToPatientWithNameClashChoices()
        {
            using (var profile = new TestProfile())
            {
                var patient = profile.AddPatient("Anna", "Smith");
                var existing = profile.AddPhoto(patient, "clash.jpg", new DateTime(2019, 1, 1));
                // The update has no filter, so it sets every PatientImages row, and at this point
                // that is only the existing photo.
                using (var db = FenvavoDbService.GetDb())
                {
                    // Stored as a synced photo is: its path relative to the photos folder.
                    db.Database.ExecuteSqlCommand("Update PatientImages set RelatedPath=@p0", patient.ProfileFolderName + "/clash.jpg");
                }

                // The same file name is imported twice, first with NewIdOneByOne and then with
                // ReplaceAll.
                foreach (var replaceType in new[] { FileReplaceType.NewIdOneByOne, FileReplaceType.ReplaceAll })
                {
                    var imported = profile.AddPhoto(null, "clash.jpg", DateTime.Today);
                    string dest = Path.Combine(patient.ProfileFolder, "clash.jpg");
                    // The destination path and its thumbnail path are passed explicitly, and the
                    // comment "moved" and the tag "new" are applied as part of the move.
                    FenvavoService.MoveImage(imported.FullPath, imported.PatientImageId, patient.PatientId, dest, dest, FileService.GetTImagePathFromImagePath(dest), replaceType, "moved", new[] { "new" }, false);
                }

                var photos = FenvavoService.GetPatientImages(patient.PatientId).ToList();
                // Together the two moves leave 1_clash.jpg and clash.jpg. The original photo's
                // record is no longer among them, and the import folder ends up empty.
                Assert.Equal(new[] { "1_clash.jpg", "clash.jpg" }, photos.Select(p => Path.GetFileName(p.FullPath)).OrderBy(n => n));
                Assert.DoesNotContain(photos, p => p.PatientImageId == existing.PatientImageId);
                Assert.All(photos, p => Assert.True(File.Exists(p.FullPath)));
                // Every moved photo is expected to carry the comment with a leading space.
                Assert.All(photos, p => Assert.Equal(" moved", p.Comment));
                Assert.Empty(FenvavoService.GetImportedImages(true));
            }
        }

        [Fact]
        public void RotateTurnsPhotoAndThumbnail()
        {
            using (var profile = new TestProfile())
            {
                var image = profile.AddPhoto(profile.AddPatient("Anna", "Smith"), "a.jpg", DateTime.Today);
                // After rotation the photo measures 20 by 40 and its thumbnail 10 by 20, so the
                // thumbnail was turned along with the photo and keeps the same proportion.
                FenvavoService.Rotate(image.FullPath, true);

                using (var photo = new Bitmap(image.FullPath))
                using (var thumbnail = new Bitmap(image.ThumbnailPath))
                {
                    Assert.Equal(new Size(20, 40), photo.Size);
                    Assert.Equal(new Size(10, 20), thumbnail.Size);
                }
            }
        }

        [Fact]
        public void OnlyBmpJpgPngAndGifCanBeImported()
        {
            // Only the extension counts, with case ignored and the folder part disregarded. The
            // .jpeg extension is rejected even though jpg is accepted.
            Assert.True(FenvavoService.CanImportFile(@"C:\photos\A.JPG"));
            Assert.True(FenvavoService.CanImportFile("scan.gif"));
            Assert.False(FenvavoService.CanImportFile("scan.jpeg"));
            Assert.False(FenvavoService.CanImportFile("notes.txt"));
        }

        [Fact]
        public void ViewSettingsAreKeptPerView()
        {
            using (var profile = new TestProfile())
            {
                // A fresh profile has no saved setting, so the getter returns null rather than a
                // default.
                Assert.Null(FenvavoService.GetArrangeAndSortSetting(FenvavoService.ArrangeAndSortSettingType.AllPhotos));
                var types = Enum.GetValues(typeof(FenvavoService.ArrangeAndSortSettingType)).Cast<FenvavoService.ArrangeAndSortSettingType>().ToList();
                foreach (var type in types)
                {
                    // Each view saves values derived from its enum number; for example, number 2
                    // saves arrange 2 and zoom 102. A view that read another view's setting would
                    // therefore fail the checks below. Only Import saves ascending.
                    FenvavoService.SaveArrangeAndSortSetting((int)type, type == FenvavoService.ArrangeAndSortSettingType.Import, type, "date", 100 + (int)type);
                }

                foreach (var type in types)
                {
                    var setting = FenvavoService.GetArrangeAndSortSetting(type);
                    Assert.Equal((int)type, setting.Arrange);
                    Assert.Equal(type == FenvavoService.ArrangeAndSortSettingType.Import, setting.Ascending);
                    Assert.Equal(100 + (int)type, setting.ZoomValue);
                }
            }
        }
    }
}
