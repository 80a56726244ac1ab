using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.Models;
using lorvenor.fenvavo.ui.Views;

namespace lorvenor.fenvavo.ui.UserControls
{
    /// <summary>
    /// The photo view: thumbnails grouped by date with filters, sort, arrange and zoom, and the
    /// actions on the selected photos. It shows every patient's photos, one patient's photos
    /// (PatientId), or the imported photos that have no patient yet (IsImportArea). Photos are
    /// imported here, into the import folder or straight into the patient's folder.
    /// </summary>
    public partial class PhotoView : UserControl
    {
        private ObservableCollection<ImagesByDate> _imagesSource;
        private LoadingWindow _loading;
        private bool _ready;
        private bool _filtering;

        /// <summary>
        /// The shown groups. Filter replaces the collection and rebinds the ItemsControl to it.
        /// </summary>
        public ObservableCollection<ImagesByDate> ImagesSource
        {
            get { return _imagesSource; }
        }

        /// <summary>
        /// The patient whose photos are shown; null shows every patient's photos.
        /// </summary>
        public string PatientId { get; set; }

        /// <summary>
        /// Shows the imported photos that have no patient yet, which can be moved to a patient.
        /// </summary>
        public bool IsImportArea { get; set; }

        /// <summary>
        /// Where this view's arrange, sort and zoom are kept.
        /// </summary>
        public FenvavoService.ArrangeAndSortSettingType SettingType { get; set; }

        /// <summary>
        /// Raised after photos were imported and the view reloaded.
        /// </summary>
        public event Action Imported;

        public PhotoView()
        {
            InitializeComponent();
            comboBoxArrange.ItemsSource = UIHelper.GetArrangeLookup();
            tagEditor.TagsChanged += LoadAndFilter;
        }

        /// <summary>
        /// The first time the view is shown, its arrange, sort and zoom come back from the saved
        /// setting. Every time it is shown (a tab can be left and shown again) the photos reload.
        /// </summary>
        private void PhotoView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_ready)
            {
                buttonImport.Visibility = IsImportArea || PatientId != null ? Visibility.Visible : Visibility.Collapsed;
                buttonMove.Visibility = IsImportArea ? Visibility.Visible : Visibility.Collapsed;
                panelFilters.Visibility = IsImportArea ? Visibility.Collapsed : Visibility.Visible;

                var setting = FenvavoService.GetArrangeAndSortSetting(SettingType);
                comboBoxSort.SelectedIndex = setting == null || setting.Ascending ? 0 : 1;
                comboBoxArrange.SelectedValue = setting == null ? ArrangeType.Year : (ArrangeType)setting.Arrange;
                if (setting != null && setting.ZoomValue != null)
                {
                    sliderZoom.Value = setting.ZoomValue.Value;
                }

                _loading = new LoadingWindow();
                sliderZoom.HandleSliderValueChanged(LoadAndFilter);
                scrollImages.HandleImagesScrollChanged(_loading);
                _ready = true;
            }
            LoadAndFilter();
        }

        /// <summary>
        /// Reloads the photos with the current filters, sort, arrange and zoom. Filter also saves
        /// the arrange, sort and zoom of this view. Reading the tags raises TagsChanged, which
        /// comes back here while a reload runs and is ignored.
        /// </summary>
        public void LoadAndFilter()
        {
            if (!_ready || _filtering)
            {
                return;
            }

            _filtering = true;
            try
            {
                // A blank comment must not filter: photos without a comment would drop out.
                var comment = string.IsNullOrWhiteSpace(textBoxComment.Text) ? null : textBoxComment.Text;
                var startDate = datePickerStart.SelectedDate;
                // The end date counts as a whole day.
                var endDate = datePickerEnd.SelectedDate?.AddDays(1).AddTicks(-1);
                UIHelper.SetCalendarImage(startDate != null || endDate != null, calendarImage);

                UIHelper.Filter(comment, tagEditor.GetTags(), startDate, endDate, comboBoxSort.SelectedIndex == 0,
                    comboBoxArrange.SelectedValue as ArrangeType? ?? ArrangeType.Year, PatientId, sliderZoom.Value, sliderZoom.Value, ref _imagesSource,
                    itemsImages, tagEditor, this, IsImportArea, SettingType, scrollImages);

                // The thumbnails in sight are loaded once the new groups are laid out; scrolling
                // loads the others.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => UIHelper.BindImages(scrollImages)));
            }
            finally
            {
                _filtering = false;
            }
        }

        private List<ImageParam> SelectedImages
        {
            get
            {
                if (_imagesSource == null)
                {
                    return new List<ImageParam>();
                }
                return _imagesSource.SelectMany(group => group.ImageList).Where(image => image.IsSelected).ToList();
            }
        }

        private void sortOrArrange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadAndFilter();
        }

        private void textBoxComment_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadAndFilter();
        }

        private void dateRange_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadAndFilter();
        }

        private void images_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var image = ((FrameworkElement)e.OriginalSource).DataContext as ImageParam;
            if (image != null)
            {
                UIHelper.ViewImage(this, image.Path, _imagesSource);
            }
        }

        private void buttonView_Click(object sender, RoutedEventArgs e)
        {
            var image = SelectedImages.FirstOrDefault();
            if (image != null)
            {
                UIHelper.ViewImage(this, image.Path, _imagesSource);
            }
        }

        private void buttonCompare_Click(object sender, RoutedEventArgs e)
        {
            UIHelper.CompareImages(this, SelectedImages.Select(image => image.Path).ToList(), PatientId, comboBoxSort.SelectedIndex == 0, _imagesSource);
        }

        /// <summary>
        /// In the all-photos view the tags window can also open the photos' patient.
        /// </summary>
        private void buttonInfo_Click(object sender, RoutedEventArgs e)
        {
            this.ShowInfoWindow(SelectedImages.Select(image => image.Id).ToList(), LoadAndFilter, PatientId == null && !IsImportArea);
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            var imageIds = SelectedImages.Select(image => image.Id).ToList();
            if (imageIds.Any())
            {
                UIHelper.DeleteImages(imageIds, _imagesSource, Dispatcher, _loading, Window.GetWindow(this));
            }
        }

        private void buttonRotateLeft_Click(object sender, RoutedEventArgs e)
        {
            UIHelper.Rotate(SelectedImages.Select(image => image.Path).ToList(), _imagesSource, true);
        }

        private void buttonRotateRight_Click(object sender, RoutedEventArgs e)
        {
            UIHelper.Rotate(SelectedImages.Select(image => image.Path).ToList(), _imagesSource, false);
        }

        /// <summary>
        /// Imports picked photos into the import folder, or into the patient's folder: only the
        /// files that pass CanImportFile, a question on each name clash, tags and a comment for
        /// the rest from UploadWindow, then ImportFile on a worker while ProgressWindow shows the
        /// count.
        /// </summary>
        private void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var dialog = new OpenFileDialog { Multiselect = true, Filter = Properties.Resources.ImageFilesFilter + "|*.bmp;*.jpg;*.png;*.gif" };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            var files = dialog.FileNames.Where(FenvavoService.CanImportFile).ToList();
            if (!files.Any())
            {
                UIHelper.ShowMessage(Properties.Resources.ImportPhotos, Properties.Resources.NoImportableFiles, true);
                return;
            }

            // Each import is a source file with its destination and the answer to a name clash.
            var folder = PatientId == null ? FenvavoService.ImportPath : FenvavoService.GetPatientById(PatientId).ProfileFolder;
            var imports = new List<Tuple<string, string, FileReplaceType>>();
            var replaceForAll = FileReplaceType.None;
            foreach (var file in files)
            {
                var destination = Path.Combine(folder, Path.GetFileName(file));
                var replaceType = FileReplaceType.None;
                if (File.Exists(destination) || imports.Any(import => import.Item2 == destination))
                {
                    replaceType = AskReplace(file, destination, ref replaceForAll);
                    if (replaceType == FileReplaceType.IgnoreAll)
                    {
                        continue;
                    }
                }
                imports.Add(Tuple.Create(file, destination, replaceType));
            }
            if (!imports.Any())
            {
                return;
            }

            var uploadWindow = new UploadWindow { ImageCount = imports.Count, Owner = owner };
            if (uploadWindow.ShowDialog() != true)
            {
                return;
            }
            var tags = uploadWindow.Tags;
            var comment = uploadWindow.Comments;

            var patientId = PatientId;
            var progressWindow = new ProgressWindow { Owner = owner, Params = ImportProgress(0, imports.Count) };
            progressWindow.Show();
            owner.IsEnabled = false;

            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (ws, we) =>
            {
                for (int i = 0; i < imports.Count; i++)
                {
                    // A photo added on this machine keeps its full path as its related path.
                    var destination = imports[i].Item2;
                    FenvavoService.ImportFile(imports[i].Item1, patientId, destination, destination,
                        FileService.GetTImagePathFromImagePath(destination), imports[i].Item3, comment, tags);
                    worker.ReportProgress(0, i + 1);
                }
            };
            worker.ProgressChanged += (ws, we) =>
            {
                progressWindow.Params = ImportProgress((int)we.UserState, imports.Count);
            };
            worker.RunWorkerCompleted += (ws, we) =>
            {
                owner.IsEnabled = true;
                progressWindow.Close();
                if (we.Error != null)
                {
                    UIHelper.ShowError(Properties.Resources.Error, we.Error.Message);
                }
                LoadAndFilter();
                if (Imported != null)
                {
                    Imported();
                }
            };
            worker.RunWorkerAsync();
        }

        private static ProgressParam ImportProgress(int current, int count)
        {
            return new ProgressParam { Text = string.Format(Properties.Resources.ImportProgressFormat, current, count), Current = current, Count = count };
        }

        /// <summary>
        /// Moves the selected imported photos to the patient chosen in MoveImagesWindow, with the
        /// tags and comment given there, asking on each name clash in the patient's folder.
        /// </summary>
        private void buttonMove_Click(object sender, RoutedEventArgs e)
        {
            var images = SelectedImages;
            if (!images.Any())
            {
                return;
            }

            var moveWindow = new MoveImagesWindow { Owner = Window.GetWindow(this) };
            if (moveWindow.ShowDialog() != true)
            {
                return;
            }
            var patientId = moveWindow.SelectedPatientId;
            var tags = moveWindow.Tags;
            var comment = moveWindow.Comments;

            var folder = FenvavoService.GetPatientById(patientId).ProfileFolder;
            var replaceForAll = FileReplaceType.None;
            foreach (var image in images)
            {
                var destination = Path.Combine(folder, Path.GetFileName(image.Path));
                var replaceType = File.Exists(destination) ? AskReplace(image.Path, destination, ref replaceForAll) : FileReplaceType.None;
                if (replaceType == FileReplaceType.IgnoreAll)
                {
                    continue;
                }
                FenvavoService.MoveImage(image.Path, image.Id, patientId, destination, destination,
                    FileService.GetTImagePathFromImagePath(destination), replaceType, comment, tags, false);
            }

            // A patient without a profile picture gets one from the moved photos.
            FenvavoService.TrySetPatientProfileImage(patientId);
            LoadAndFilter();
        }

        /// <summary>
        /// Asks what to do with a file whose name is taken at the destination. "Do this for all"
        /// keeps the answer in replaceForAll, and later clashes are not asked again.
        /// </summary>
        private FileReplaceType AskReplace(string source, string destination, ref FileReplaceType replaceForAll)
        {
            if (replaceForAll != FileReplaceType.None)
            {
                return replaceForAll;
            }

            var question = new ReplaceQuestionWindow(source, destination)
            {
                Owner = Window.GetWindow(this),
                Caption = Properties.Resources.FileExistsTitle,
                Message = string.Format(Properties.Resources.FileExistsQuestion, Path.GetFileName(destination))
            };
            question.ShowDialog();
            if (question.DoForAll)
            {
                replaceForAll = question.ReplaceFile;
            }
            return question.ReplaceFile;
        }
    }
}
