/*
 * Static helpers for the WPF screens that browse patient images. Image rows come from
 * FenvavoService and are mapped to ImageInfo, then Filter groups them by year, month or day into
 * ImagesByDate groups of ImageParam items. That group collection is owned by the caller; Filter
 * rebuilds it, while DeleteImages, Rotate and BindImages change it in place. Other helpers open
 * dialogs (message, error, view/compare, tag and comment editor), translate keys to characters
 * through user32, and rewrite JPEG files according to their EXIF orientation. Thumbnails load
 * lazily: BindImages fills Source only for items inside the viewport, and
 * HandleImagesScrollChanged runs it after scrolling pauses.
 */
using Goheer.EXIF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.Models;
using lorvenor.fenvavo.ui.Properties;
using lorvenor.fenvavo.ui.Views;
using Resources = lorvenor.fenvavo.ui.Properties.Resources;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace lorvenor.fenvavo.ui
{
    /// <summary>
    /// Members that create windows or touch controls use WPF objects with thread affinity, so
    /// callers must run them on the UI thread; DeleteImages is the only one that starts background
    /// work itself.
    /// </summary>
    public static class UIHelper
    {
        #region DLLImports
        /// <summary>
        /// Win32 call that translates a virtual key and scan code into characters using the given
        /// 256-byte keyboard state. It returns -1 for a dead key, 0 when nothing translates, and
        /// otherwise the number of characters written to pwszBuff.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ToUnicode(uint wVirtKey, uint wScanCode,
            byte[] lpKeyState,
            [Out, MarshalAs(UnmanagedType.LPWStr,
                SizeConst = 64)]
            StringBuilder pwszBuff,
            int cchBuff, uint wFlags);

        /// <summary>
        /// Fills the 256-byte array with the current state of every virtual key, so ToUnicode sees
        /// Shift, Caps Lock and other modifiers as they are now.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        /// <summary>
        /// Converts between virtual keys, scan codes and characters, with the direction chosen by
        /// uMapType.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, MapType uMapType);
        #endregion

        #region Const
        /// <summary>
        /// Win32 translation modes for MapVirtualKey; GetCharFromKey uses only MAPVK_VK_TO_VSC to
        /// get a scan code for ToUnicode.
        /// </summary>
        public enum MapType : uint
        {
            MAPVK_VK_TO_VSC = 0,
            MAPVK_VSC_TO_VK = 1,
            MAPVK_VK_TO_CHAR = 2,
            MAPVK_VSC_TO_VK_EX = 3,
        }
        #endregion

        #region Public

        /// <summary>
        /// Passes the patient, tag, comment and date filters to the service and maps the returned
        /// rows. The sort direction is the service's, so the list comes back already ordered.
        /// </summary>
        public static List<ImageInfo> GetPatientImages(string patientId = null, string searchString = null, IEnumerable<string> tags = null, string comment = null, DateTime? startDate = null, DateTime? endDate = null, bool sortAscending = true)
        {
            var patientImages = FenvavoService.GetPatientImages(patientId, tags, comment, startDate, endDate, sortAscending);
            return MapPatientImages(patientImages);
        }

        private static List<ImageInfo> MapPatientImages(IEnumerable<PatientImage> patientImages)
        {
            // Order numbers the images from 1 in the order the service returned them, e.g. three
            // rows get 1, 2 and 3.
            var order = 1;
            var imageInfoList = new List<ImageInfo>();
            foreach (var patientImage in patientImages)
            {
                var imageInfo = new ImageInfo();
                imageInfo.Id = patientImage.PatientImageId;
                imageInfo.ThumbnailPath = patientImage.ThumbnailPath;
                imageInfo.Name = patientImage.FileName;
                imageInfo.TakenDate = patientImage.ImageDate;
                // OnlyDate, Month and Year are all derived from TakenDate by FileService, so they
                // agree with the image date on every item.
                imageInfo.OnlyDate = FileService.RemoveTimeFromDate(imageInfo.TakenDate);
                imageInfo.Month = FileService.GetMonthFromDate(imageInfo.TakenDate);
                imageInfo.Year = FileService.GetYearFromDate(imageInfo.TakenDate);
                imageInfo.OriginalImagePath = patientImage.FullPath;
                imageInfo.Order = order;
                order++;
                imageInfo.Comment = patientImage.Comment;
                imageInfoList.Add(imageInfo);
            }
            return imageInfoList;
        }

        /// <summary>
        /// Uses the same mapping as GetPatientImages, so imported images get the same 1-based Order
        /// and date fields.
        /// </summary>
        public static List<ImageInfo> GetImportedImages(bool sortAscending)
        {
            return MapPatientImages(FenvavoService.GetImportedImages(sortAscending));
        }

        /// <summary>
        /// Shows a modal error dialog. No owner is set, unlike ShowMessage.
        /// </summary>
        public static void ShowError(string caption, string message)
        {
            var errorWindow = new ErrorWindow { Caption = caption, Message = message };
            errorWindow.ShowDialog();
        }

        /// <summary>
        /// Returns a three-state answer: true for Yes/OK, false for No or a dialog closed without a
        /// result, and null only when the window's Canceled flag is set.
        /// </summary>
        public static bool? ShowMessage(string caption, string message, bool singleButton = false, bool cancel = false)
        {
            var messageWindow = new MessageWindow { Caption = caption, Message = message };
            // The dialog is owned by whichever window is active at the moment; when none is active
            // the owner stays null.
            messageWindow.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            // For a single button, Yes is relabelled OK and moved to column 1. No is only hidden,
            // so it keeps its layout space.
            if (singleButton)
            {
                messageWindow.buttonYes.Content = Resources.OK;
                messageWindow.buttonYes.SetValue(Grid.ColumnProperty, 1);
                messageWindow.buttonNo.Visibility = Visibility.Hidden;
            }
            // Without a cancel option the cancel column is squeezed to zero width rather than
            // removed.
            if (!cancel)
                messageWindow.cancelColumn.Width = new GridLength(0);

            var res = messageWindow.ShowDialog();
            // A DialogResult of null is turned into false by GetValueOrDefault, so null only ever
            // means Canceled.
            return messageWindow.Canceled ? null : (bool?)res.GetValueOrDefault();
        }

        /// <summary>
        /// Encodes the Image control's current bitmap as PNG and overwrites fileName. The Source
        /// must be a BitmapSource, otherwise the cast throws InvalidCastException.
        /// </summary>
        public static void SaveProfilePicture(Image source, string fileName)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)source.Source));

            using (var fileStream = File.Create(fileName))
            {
                encoder.Save(fileStream);
                fileStream.Close();
            }
        }

        private static void SaveUsingEncoder(FrameworkElement visual, string fileName, BitmapEncoder encoder)
        {
            // Renders the element at 96 DPI using its actual size truncated to whole pixels, e.g.
            // 200.6 by 100.4 becomes a 200 by 100 bitmap. The given encoder chooses the file
            // format.
            var bitmap = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            BitmapFrame frame = BitmapFrame.Create(bitmap);
            encoder.Frames.Add(frame);

            using (var stream = File.Create(fileName))
            {
                encoder.Save(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// Returns the character the key would type with the keyboard state at the time of the
        /// call, or a space when it produces none. For example, Key.A with Shift held gives 'A'.
        /// </summary>
        public static char GetCharFromKey(Key key)
        {
            char ch = ' ';
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            byte[] keyboardState = new byte[256];
            // The live keyboard state supplies the modifiers. Without it the array would be all
            // zero and every key would translate unshifted.
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, MapType.MAPVK_VK_TO_VSC);
            // Capacity 2 sets the buffer size passed to ToUnicode, so a key that produces more
            // characters is cut off at two.
            StringBuilder stringBuilder = new StringBuilder(2);

            int result = ToUnicode((uint)virtualKey, scanCode, keyboardState, stringBuilder, stringBuilder.Capacity, 0);
            // -1 (dead key) and 0 (no translation) keep the default space. A result of 1 or more
            // returns only the first character written.
            switch (result)
            {
                case -1:
                    break;
                case 0:
                    break;
                case 1:
                    {
                        ch = stringBuilder[0];
                        break;
                    }
                default:
                    {
                        ch = stringBuilder[0];
                        break;
                    }
            }
            return ch;
        }

        /// <summary>
        /// Compares exactly two images. With fewer it shows the compare instruction and with more
        /// the compare error, both as OK-only messages, and it opens nothing.
        /// </summary>
        public static void CompareImages(DependencyObject owner, IEnumerable<string> selectedImages, string currentPatientId = null,
            bool? sortAscending = null, IEnumerable<ImagesByDate> imagesSource = null)
        {
            if (selectedImages == null || selectedImages.Count() < 2)
            {
                ShowMessage(string.Empty, Resources.CompareInstruction, true);
                return;
            }
            if (selectedImages.Count() > 2)
            {
                ShowMessage(string.Empty, Resources.CompareError, true);
                return;
            }

            var imageList = new List<ImageInfo>();

            // When groups are supplied they are flattened in display order, and Order is the
            // zero-based position from Select. Otherwise images are reloaded for the patient. In
            // that case sortAscending must be non-null, because .Value throws
            // InvalidOperationException on null.
            if (imagesSource != null && imagesSource.Any())
                imageList =
                    imagesSource.SelectMany(img => img.ImageList).Select(
                        (image, order) =>
                            new ImageInfo
                            {
                                Comment = image.Comment,
                                Id = image.Id,
                                Image = image.Source,
                                ThumbnailPath = image.ThumbnailPath,
                                OriginalImagePath = image.Path,
                                TakenDate = image.TakenDate,
                                Order = order
                            }).ToList();
            else
                imageList =
                    GetPatientImages(sortAscending: sortAscending.Value, patientId: currentPatientId);

            ViewOrCompareImagesImpl(owner, selectedImages, imageList);
        }
        
        /// <summary>
        /// Opens the single-image viewer with every image in imagesSource as its browsable list. A
        /// blank path does nothing; imagesSource must not be null because SelectMany throws on it.
        /// </summary>
        public static void ViewImage(DependencyObject owner, string imagePath, IEnumerable<ImagesByDate> imagesSource)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return;

            // Order is the zero-based index across all groups, so the viewer can step through
            // images in the same sequence they appear on screen.
            var imageList = imagesSource.SelectMany(img => img.ImageList)
                    .Select((image, order) =>
                            new ImageInfo
                            {
                                Comment = image.Comment,
                                Id = image.Id,
                                Image = image.Source,
                                ThumbnailPath = image.ThumbnailPath,
                                OriginalImagePath = image.Path,
                                TakenDate = image.TakenDate,
                                Order = order
                            }).ToList();

            ViewOrCompareImagesImpl(owner, new string[] { imagePath }, imageList);
        }

        /// <summary>
        /// Opens the viewer for one path and the compare window for two. A loading window covers
        /// the wait until the new window first activates.
        /// </summary>
        public static void ViewOrCompareImagesImpl(DependencyObject owner, IEnumerable<string> selectedImages, List<ImageInfo> imageList)
        {
            // Rejects an empty selection or more than two paths before any window is created.
            if (selectedImages?.Any() == false || selectedImages.Count() > 2)
                throw new InvalidOperationException("image count is invalid");

            // The loading window is shown modelessly so it appears while the modal viewer is still
            // being built.
            var loading = new LoadingWindow();
            loading.Owner = Window.GetWindow(owner);
            loading.Show();

            // Both branches show modal dialogs, so this call does not return until the viewer or
            // compare window is closed.
            owner.Dispatcher.Invoke(() =>
            {
                if (selectedImages?.Count() == 1)
                {
                    var viewWindow = new ViewImageWindow();
                    viewWindow.ImageLeftPath = selectedImages.First();
                    viewWindow.ImageList = imageList;
                    viewWindow.Owner = Window.GetWindow(owner);
                    // The first activation of the new window hides the loading window; until then
                    // it stays on top of the owner.
                    viewWindow.Activated += (sender, e) =>
                   {
                       loading.Hide();
                   };
                    viewWindow.ShowDialog();
                    // The owner is activated again before the loading window it owns is closed, so
                    // activation goes back to the owner once the dialog ends.
                    loading.Owner.Activate();
                    loading.Close();
                }
                else
                {
                    var compareWindow = new CompareImagesWindow();
                    compareWindow.ImageLeftPath = selectedImages.First();
                    // In this branch there are two paths, so the right-hand image is the second
                    // element; the null case only covers a count other than two.
                    compareWindow.ImageRightPath = selectedImages.Count() == 2 ? selectedImages.ElementAt(1) : null;
                    compareWindow.ImageList = imageList;
                    compareWindow.Owner = Window.GetWindow(owner);
                    compareWindow.Activated += (sender, e) =>
                    {
                        loading.Hide();
                    };

                    compareWindow.ShowDialog();
                    loading.Owner.Activate();
                    loading.Close();
                }
            });
        }

        /// <summary>
        /// Builds the choices for the arrange combo box in the fixed order Year, Month, Day, each
        /// paired with its localized label.
        /// </summary>
        internal static ObservableCollection<ArangeBy> GetArrangeLookup()
        {
            return new ObservableCollection<ArangeBy>(new List<ArangeBy>
            {
                new ArangeBy {Id = ArrangeType.Year, Name = Resources.ComboBoxYear},
                new ArangeBy {Id = ArrangeType.Month, Name = Resources.ComboBoxMonth},
                new ArangeBy {Id = ArrangeType.Day, Name = Resources.ComboBoxDay},
            });
        }

        /// <summary>
        /// Reloads images, groups them by the chosen period into a new collection assigned to
        /// imagesSource, rebinds itemsControl to self, re-selects images that were selected before,
        /// saves the arrange and sort settings, and refreshes the tag editor. Selection is matched
        /// by image id, so it survives the rebuild.
        /// </summary>
        public static void Filter(string comment, IEnumerable<string> tags, DateTime? startDate, DateTime? endDate, bool sortAscending, ArrangeType arrangeType,
            string currentPatientId, double imageHeight, double imageWidth, ref ObservableCollection<ImagesByDate> imagesSource, ItemsControl itemsControl, TagEditor tagEditor, object self, bool useImportedImages,
            FenvavoService.ArrangeAndSortSettingType arrangeAndSortSettingType, ScrollViewer scroll = null)
        {
            // save selected image ids
            var selectedImagesSaved = new HashSet<int>();
            // Ids are captured before imagesSource is replaced, because the new ImageParam objects
            // start unselected.
            if (imagesSource != null)
                selectedImagesSaved = new HashSet<int>(imagesSource.SelectMany(image => image.ImageList).Where(image => image.IsSelected).Select(image => image.Id));

            List<ImageInfo> images;
            if (useImportedImages)
                images = GetImportedImages(sortAscending);
            else
                images = GetPatientImages(currentPatientId, tags: tags, comment: comment, startDate: startDate, endDate: endDate, sortAscending: sortAscending);

            IEnumerable<ImagesByDate> imagesByDate = null;

            // Every item gets the same display size, truncated to whole pixels, e.g. 120.7 by 90.2
            // becomes 120 by 90. Source is copied from the ImageInfo, which the service mapping
            // leaves unset, so thumbnails are loaded later by BindImages.
            Func<ImageInfo, ImageParam> imageParamSelector = (image) => new ImageParam()
            {
                Id = image.Id,
                Height = (int)imageHeight,
                Width = (int)imageWidth,
                Source = image.Image,
                Path = image.OriginalImagePath,
                ThumbnailPath = image.ThumbnailPath,
                Tags = image.Tags,
                Comment = image.Comment,
                TakenDate = image.TakenDate
            };

            // GroupBy keeps groups in the order their first image appears, so the service's sort
            // direction also orders the groups.
            switch (arrangeType)
            {
                case ArrangeType.Year:
                // Any other ArrangeType value groups by year.
                default:
                    imagesByDate = images.GroupBy((image) => image.TakenDate.Year)
                        .Select(imageGroup => new ImagesByDate()
                        {
                            Date = imageGroup.Key.ToString(),
                            ImageCount = imageGroup.Count(),
                            ImageList = new ObservableCollection<ImageParam>(imageGroup.Select(imageParamSelector).ToList())
                        });
                    break;
                case ArrangeType.Month:
                    // Groups by the year and month pair, so March 2020 and March 2021 stay
                    // separate. The label is the month name, a comma and the year.
                    imagesByDate = images.GroupBy((image) => new { Year = image.TakenDate.Year, Month = image.TakenDate.Month })
                        .Select(imageGroup => new ImagesByDate()
                        {
                            Date = string.Format("{0},{1}", FileService.GetMonthName(imageGroup.Key.Month), imageGroup.Key.Year),
                            ImageCount = imageGroup.Count(),
                            ImageList = new ObservableCollection<ImageParam>(imageGroup.Select(imageParamSelector).ToList())
                        });
                    break;
                case ArrangeType.Day:
                    imagesByDate = images.GroupBy((image) => image.TakenDate.Date)
                        .Select(imageGroup => new ImagesByDate()
                        {
                            Date = FileService.GetDateString(imageGroup.Key),
                            ImageCount = imageGroup.Count(),
                            ImageList = new ObservableCollection<ImageParam>(imageGroup.Select(imageParamSelector).ToList())
                        });
                    break;
            }

            // The grouping queries are lazy and run here, once, so the ImageParam objects in the
            // new collection are the ones that get re-selected below.
            imagesSource = new ObservableCollection<ImagesByDate>(imagesByDate);
            // Clearing DataContext first forces the bindings to re-read from self. Setting the
            // same object again would not raise a change, so the new imagesSource would not be
            // picked up.
            itemsControl.DataContext = null;
            itemsControl.DataContext = self;

            // Matched ids are removed from the set and the scan stops as soon as it is empty. Ids
            // no longer in the results are simply not restored.
            if (selectedImagesSaved.Any())
            {
                foreach (var imageByDate in imagesSource)
                {
                    var hasAllSelectedImages = false;
                    foreach (var imageParam in imageByDate.ImageList)
                        if (selectedImagesSaved.Contains(imageParam.Id))
                        {
                            imageParam.IsSelected = true;
                            // Removing the id while iterating the ImageList is fine because the
                            // loop enumerates the group, not the set.
                            selectedImagesSaved.Remove(imageParam.Id);
                            if (!selectedImagesSaved.Any())
                            {
                                hasAllSelectedImages = true;
                                break;
                            }
                        }
                    if (hasAllSelectedImages)
                        break;
                }
            }

            // save settings
            FenvavoService.SaveArrangeAndSortSetting((int)arrangeType, sortAscending, arrangeAndSortSettingType, null, (int)imageHeight);

            // tag editor
            if (tagEditor != null)
            {
                tagEditor.PatientId = currentPatientId;
                tagEditor.RefreshTagsSource();
            }
        }

        /// <summary>
        /// Collects every descendant of type T, depth first, with each match listed before its own
        /// descendants. Matches nested inside other matches are included, and a null root gives an
        /// empty list.
        /// </summary>
        public static List<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            var output = new List<T>();
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        output.Add((T)child);
                    }

                    // The recursion runs for every child, not only non-matching ones, so T
                    // elements inside a matching T are found too.
                    var outputInner = FindVisualChildren<T>(child);
                    if (outputInner != null && outputInner.Count() > 0)
                    {
                        foreach (var item in outputInner)
                        {
                            output.Add(item);
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Opens the tag and comment editor for the given image ids and, after OK, writes the
        /// edited values to every one of them, then runs callback. An empty or null id list does
        /// nothing.
        /// </summary>
        public static void ShowInfoWindow(this FrameworkElement owner, IEnumerable<int> imageIds, Action callback, bool tryShowPatientDetails)
        {
            if (imageIds == null || !imageIds.Any())
                return;

            // With one image the editor is prefilled with that image's tags and comment. With
            // several it starts empty (no tags, null comment).
            var showForOne = imageIds.Count() == 1;
            var tags = new List<string>();
            string comments = null;
            bool clearAll = true;
            Patient currentPatient = null;
            Window window;
            if (showForOne)
            {
                var image = FenvavoService.GetPatientImageById(imageIds.Single());
                tags = image.Tags.Select(tag => tag.Name).ToList();
                comments = image.Comment;

                if (tryShowPatientDetails)
                {
                    currentPatient = image.Patient;
                }
            }
            else
            {
                // The non-short-circuit | runs both service checks. If any image already has tags
                // or a comment, the user chooses whether to clear existing values, and cancelling
                // that prompt ends the method.
                if (FenvavoService.IsAnyImageTagged(imageIds) | FenvavoService.IsAnyImageCommented(imageIds))
                {
                    var compareMessageWindow = new CompareMessageWindow();
                    compareMessageWindow.Owner = Window.GetWindow(owner);
                    // clearAll stays true unless this dialog is confirmed with the option turned
                    // off. It is passed to every save below.
                    if (compareMessageWindow.ShowDialog() == true)
                        clearAll = compareMessageWindow.ClearAll;
                    else
                        return;
                }

                if (tryShowPatientDetails)
                {
                    currentPatient = FenvavoService.GetPatientIfSameForAllImages(imageIds);
                }
            }

            window = new Window();
            bool isInfoExtended;

            // The extended window with patient details opens only when a patient was found: the
            // image's patient for one id, or a patient shared by all ids for several.
            if (currentPatient != null)
            {
                window = new ImageInfo2Window { Tags = tags.ToList(), Comments = comments, CurrentPatient = currentPatient };
                isInfoExtended = true;
            }
            else
            {
                window = new ImageInfoWindow { Tags = tags.ToList(), Comments = comments };
                isInfoExtended = false;
            }

            window.Owner = Window.GetWindow(owner);
            var result = window.ShowDialog();
            if (result != true)
                return;

            // The edited values are read from whichever window type was shown. The same comment,
            // tags and clearAll are then saved for each id in turn.
            if (isInfoExtended)
            {
                var imageInfo2Window = (ImageInfo2Window)window;
                comments = imageInfo2Window.Comments;
                tags = imageInfo2Window.Tags;
            }
            else
            {
                var imageInfoEditor = (ImageInfoWindow)window;
                comments = imageInfoEditor.Comments;
                tags = imageInfoEditor.Tags;
            }

            // save
            foreach (var imageId in imageIds)
                FenvavoService.SetPatientImageTagsAndComment(imageId, comments, tags, clearAll);

            // The callback runs only after a confirmed save, never after a cancel.
            if (callback != null)
                callback();
        }
        #endregion

        #region Internal

        /// <summary>
        /// After a Yes confirmation, deletes the images on a BackgroundWorker, then removes them
        /// from imagesSource on the UI thread. The caller's selectedImageIds list is cleared at the
        /// end.
        /// </summary>
        internal static void DeleteImages(
            List<int> selectedImageIds,
            ObservableCollection<ImagesByDate> imagesSource,
            Dispatcher dispatcher,
             LoadingWindow loading,
            Window owner)
        {
            // A null list returns before asking; an empty list still asks and shows the loading
            // window, but deletes nothing.
            if (selectedImageIds == null)
                return;

            var result = UIHelper.ShowMessage(Resources.Delete, Resources.DeleteQuestion);
            if (result != true)
                return;

            loading.Owner = owner;
            loading.Show();

            var deleteWorker = new BackgroundWorker();
            deleteWorker.DoWork +=
                (ws, we) =>
                {
                    // Deletions run one by one off the UI thread. If one throws, the loop stops,
                    // the collection update below is skipped, and the error reaches
                    // RunWorkerCompleted.
                    if (selectedImageIds.Count > 0)
                    {
                        foreach (var imageId in selectedImageIds)
                        {
                            FenvavoService.DeletePatientImage(imageId);
                        }

                        // imagesSource and its groups are bound to controls, so they are changed
                        // on the dispatcher's thread rather than the worker's.
                        dispatcher.Invoke(
                            () =>
                            {
                                foreach (var imageByDate in imagesSource)
                                {
                                    // ImageCount is recomputed after each removal so group headers
                                    // show the remaining count.
                                    imageByDate.ImageList.RemoveAll(imageParam => selectedImageIds.Contains(imageParam.Id));

                                    imageByDate.ImageCount = imageByDate.ImageList.Count;
                                }

                                // Groups left with no images are dropped from the list.
                                imagesSource.RemoveAll(image => image.ImageList?.Any() == false);
                                selectedImageIds.Clear();
                            });
                    }
                };
            // The loading window is hidden when the worker completes, also when the list was empty
            // and nothing was deleted. A failed delete is shown to the user.
            deleteWorker.RunWorkerCompleted +=
                (ws, we) =>
                {
                    loading.Hide();
                    if (we.Error != null)
                        ShowError(Resources.Error, we.Error.Message);
                };
            deleteWorker.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// AuthorizationWindow closes as soon as the sign-in succeeds and stores the doctor on a
        /// worker, whose completion hides its loading window. This keeps the dispatcher running
        /// until that has happened, so the completion can run, and then returns the stored doctor.
        /// </summary>
        public static DoctorInfo WaitForStoredDoctor()
        {
            // Polls every 50 ms while any LoadingWindow is still visible.
            while (Application.Current.Windows.OfType<LoadingWindow>().Any(window => window.IsVisible))
            {
                // Invoking an empty action at Background priority makes the dispatcher first run
                // all queued work of higher priority, including the worker's completion handler
                // that hides the loading window.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                Thread.Sleep(50);
            }
            return FenvavoService.GetDoctorInfo();
        }

        /// <summary>
        /// Sets the current thread's culture and UI culture to the same culture name. An unknown
        /// name throws CultureNotFoundException before anything else changes.
        /// </summary>
        public static void SetCulture(string culture)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);

            try
            {
                // WPF elements format text with their Language property, not the thread culture.
                // Overriding its default makes bound dates and numbers use the new culture. The
                // override can be registered only once per type, so on a later call it throws and
                // is swallowed, and elements keep the first language.
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            }
            catch { }
        }

        /// <summary>
        /// Maps an EXIF orientation value to the GDI+ rotation that undoes it, e.g. "6" gives
        /// Rotate90FlipNone. Values outside 1 to 8, or text that is not a number, give no
        /// transform.
        /// </summary>
        private static RotateFlipType OrientationToFlipType(string orientation)
        {
            // EXIF strings can carry trailing null characters, so "6\0" is cleaned to "6" before
            // parsing.
            orientation = orientation.Replace("\0", String.Empty);
            int numValue;
            if (!int.TryParse(orientation, out numValue))
                return RotateFlipType.RotateNoneFlipNone;

            switch (numValue)
            {
                case 1:
                    return RotateFlipType.RotateNoneFlipNone;
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
            }
            return RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// Shows the filtered calendar icon when a date filter is active and the plain one
        /// otherwise. Both are pack URIs into this assembly's Images folder.
        /// </summary>
        public static void SetCalendarImage(bool isFiltered, Image calendarButton)
        {
            var filteredImage = "pack://application:,,,/lorvenor.fenvavo.ui;component/Images/calendar_filtered.png";
            var nonfilteredImage = "pack://application:,,,/lorvenor.fenvavo.ui;component/Images/calendar_blue.png";

            if (isFiltered)
                calendarButton.Source = FileService.GetImage(filteredImage);
            else
                calendarButton.Source = FileService.GetImage(nonfilteredImage);
        }

        /// <summary>
        /// Rotates or flips the image file according to its EXIF orientation and saves it back to
        /// the same path as JPEG. Files that need no transform are not rewritten, and any exception
        /// is swallowed after disposing the bitmap.
        /// </summary>
        public static void CorrectImageOrientation(string imagePath)
        {
            // The bytes are read into memory first, so the Bitmap does not hold the file open and
            // can be saved over it.
            var image = new Bitmap(new MemoryStream(File.ReadAllBytes(imagePath)));
            try
            {
                EXIFextractor exif = new EXIFextractor(ref image, "n");
                // Files without an orientation entry are left unchanged.
                if (exif["Orientation"] != null)
                {
                    var flipType = OrientationToFlipType(exif["Orientation"].ToString());
                    if (flipType != RotateFlipType.RotateNoneFlipNone)
                    {
                        image.RotateFlip(flipType);
                        // The stored orientation is set to "1", the value OrientationToFlipType
                        // maps to no transform, because the pixels have now been turned.
                        exif.setTag(0x112, "1");
                        image.Save(imagePath, ImageFormat.Jpeg);
                    }
                }
                image.Dispose();
                GC.Collect();
            }
            catch { image.Dispose(); }
        }

        /// <summary>
        /// Opens Explorer on the file's folder with the file selected. The path is quoted so spaces
        /// survive.
        /// </summary>
        public static void RunExplorerAndOpenFile(string fileName)
        {
            System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", fileName));
        }

        /// <summary>
        /// Scrolls a list box so the item is centred rather than just visible. If the item has no
        /// generated container, for example because it is virtualized off-screen, nothing happens.
        /// </summary>
        public static void ScrollIntoViewCentered(this ListBox listBox, object item)
        {
            // Starts from the item's own bounds, which are then grown to the viewport's size.
            if (listBox.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
            {
                Rect bounds = new Rect(new Point(), container.RenderSize);
                FrameworkElement parent = container;
                do
                {
                    // Walks up to the ScrollContentPresenter, the visible area of the list. The
                    // walk stops at the list box itself or at the tree root, whichever comes
                    // first.
                    parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
                } while (parent != null && listBox != parent && !(parent is ScrollContentPresenter));
                if (parent != null)
                {
                    // Grows the rectangle by half the leftover space on each side, so
                    // BringIntoView centres it. Example: a 400-high viewport and a 100-high item
                    // gives 150 above and below. An item larger than the viewport is not grown
                    // (Math.Max with 0).
                    bounds.Inflate(Math.Max((parent.ActualWidth - bounds.Width) / 2, 0), Math.Max((parent.ActualHeight - bounds.Height) / 2, 0));
                }
                container.BringIntoView(bounds);
            }
        }

        /// <summary>
        /// Debounces the slider: every value change restarts a 200 ms timer, so loadAndFilter runs
        /// once, 200 ms after the last change. Each call adds its own handler and timer, so calling
        /// it twice on one slider runs loadAndFilter twice.
        /// </summary>
        public static void HandleSliderValueChanged(this Slider slider, Action loadAndFilter)
        {
            DispatcherTimer slideTimer = null;

            RoutedPropertyChangedEventHandler<double> valueChangedEventHandler =
                (sender, e) =>
                {
                    // The timer is created on the first change and kept in the closure, so later
                    // changes reuse and restart it.
                    if (slideTimer == null)
                    {
                        slideTimer = new DispatcherTimer();
                        slideTimer.Interval = TimeSpan.FromMilliseconds(200);
                        slideTimer.Tick += (timerSender, timerEventArgs) =>
                        {
                            loadAndFilter();
                            slideTimer.Stop();
                        };
                    }
                    // Stop followed by Start resets the countdown, so a steady drag keeps
                    // postponing the tick.
                    slideTimer.Stop();
                    slideTimer.Start();
                };
            slider.ValueChanged += valueChangedEventHandler;
        }

        /// <summary>
        /// Debounces scrolling by 300 ms. When scrolling pauses it loads the thumbnails now in view
        /// and hides the loading window, even if that window was not shown.
        /// </summary>
        public static void HandleImagesScrollChanged(this ScrollViewer scrollViewer, LoadingWindow loading)
        {
            DispatcherTimer scrollingTimer = null;
            ScrollChangedEventHandler imageScrollChanged = (sender, e) =>
            {
                if (scrollingTimer == null)
                {
                    scrollingTimer = new DispatcherTimer();
                    scrollingTimer.Interval = TimeSpan.FromMilliseconds(300);
                    scrollingTimer.Tick += (timerSender, timerEventArgs) =>
                    {
                        // The timer is stopped first so the tick runs once per pause instead of
                        // repeating every 300 ms.
                        scrollingTimer.Stop();
                        BindImages(scrollViewer);
                        loading.Hide();
                    };
                }
                scrollingTimer.Stop();
                scrollingTimer.Start();
            };
            scrollViewer.ScrollChanged += imageScrollChanged;
        }

        /// <summary>
        /// Loads thumbnails only for items that intersect the scroll viewport, so off-screen images
        /// stay unloaded. List boxes are visited in visual tree order, and items are never reset to
        /// not visible.
        /// </summary>
        public static void BindImages(ScrollViewer mainScroll)
        {
            bool hasAnyVisibleImages = false;
            foreach (var imageListBox in UIHelper.FindVisualChildren<ListBox>(mainScroll))
            {
                var breakOut = false;
                foreach (var image in imageListBox.Items)
                {
                    var currentImage = (ImageParam)image;

                    // Each item's container is checked against mainScroll's visible rectangle; a
                    // partial overlap counts as visible.
                    if (UIHelper.IsUserVisible((ListBoxItem)imageListBox.ItemContainerGenerator.ContainerFromItem(image), mainScroll))
                    {
                        // A thumbnail is loaded once; items that already have a Source keep it.
                        if (currentImage.Source == null)
                        {
                            currentImage.Source = FileService.GetImageThumbnailEx(currentImage.ThumbnailPath);
                        }
                        currentImage.IsUserVisible = true;
                        hasAnyVisibleImages = true;
                    }
                    else
                    {
                        // After the first visible item, the first item that is not visible ends
                        // the whole scan, including later list boxes. This relies on items being
                        // laid out top to bottom, so everything after it is below the viewport.
                        if (hasAnyVisibleImages)
                        {
                            breakOut = true;
                            break;
                        }
                    }
                }
                if (breakOut)
                    return;
            }
        }

        /// <summary>
        /// True when the element is shown and its bounds overlap the container's area even partly.
        /// The container must be a visual ancestor of the element, otherwise TransformToAncestor
        /// throws.
        /// </summary>
        public static bool IsUserVisible(FrameworkElement element, FrameworkElement container)
        {
            if (!element.IsVisible)
                return false;
            // Converts the element's own rectangle into the container's coordinates so both
            // rectangles are compared in the same space.
            var bounds = element.TransformToAncestor(container)
                                .TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            var rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            return rect.IntersectsWith(bounds);
        }

        /// <summary>
        /// Rotates the single selected image file and refreshes the thumbnails of matching items.
        /// It does nothing unless exactly one non-null path is selected.
        /// </summary>
        public static void Rotate(IList<string> SelectedImages, ObservableCollection<ImagesByDate> images, bool left)
        {
            if (SelectedImages == null)
            {
                return;
            }

            // Zero or several selected paths are ignored without a message.
            if (SelectedImages.Count != 1)
            {
                return;
            }

            var selectedImagePath = SelectedImages.First();

            if (selectedImagePath == null)
            {
                return;
            }

            // The file is changed first, so the thumbnail reload below reads the rotated image.
            FenvavoService.Rotate(selectedImagePath, left);
            
            foreach (var imageByDate in images)
            {
                foreach (var item in imageByDate.ImageList)
                {
                    // Every item with the same path across all groups gets a fresh thumbnail, and
                    // the matching path is written back into the first slot of the selection.
                    if (item.Path == selectedImagePath)
                    {
                        item.Source = FileService.GetImageThumbnailEx(item.ThumbnailPath);
                        SelectedImages[0] = item.Path;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every item matching condition and returns how many were removed. Each removal
        /// raises its own collection change, so bound views update item by item.
        /// </summary>
        public static int RemoveAll<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // Matches are copied to a list first. Removing while enumerating the collection itself
            // would throw InvalidOperationException.
            var itemsToRemove = coll.Where(condition).ToList();

            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }
    }
}
