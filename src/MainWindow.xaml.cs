/*
 * Turns a directory given as the first command-line argument into an annotation workspace.
 * contract.json there lists the wanted region types and labels. One background worker reports each
 * image file back to the UI thread, and a second drains a locked queue of those files, reading
 * each one's JSON to set its status. The first file found becomes active, so its image is shown
 * and RegionList and LabelList are filled from its JSON. Mouse input goes to the add or modify
 * geometry manager, and edits rerun VerifyAnnotationStatus and rewrite the active file's JSON,
 * except while SkipRegionChanged is set during bulk loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Annotation.Geometry;
using Annotation.Labelling;
using Annotation.Controls;
using Label = Annotation.Labelling.Label;

namespace Annotation
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each default list is created once, when the property is registered. The constructor
        /// never assigns these properties, so it subscribes to and fills those default instances.
        /// </summary>
        public static readonly DependencyProperty RegionListProperty = DependencyProperty.Register("RegionList", typeof(ROIList), typeof(MainWindow), new PropertyMetadata(new ROIList()));
        public static readonly DependencyProperty LabelListProperty = DependencyProperty.Register("LabelList", typeof(LabelList), typeof(MainWindow), new PropertyMetadata(new LabelList()));
        /// <summary>
        /// A zoom change calls OnZoomChanged, which hands both geometry managers a scale of 1 /
        /// zoom.
        /// </summary>
        public static readonly DependencyProperty CurrentZoomProperty = DependencyProperty.Register("CurrentZoom", typeof(double), typeof(MainWindow), new PropertyMetadata(1.0, OnZoomChanged));
        public static readonly DependencyProperty DesiredRegionsProperty = DependencyProperty.Register("DesiredRegions", typeof(ObservableCollection<DesiredRegion>), typeof(MainWindow), new PropertyMetadata(new ObservableCollection<DesiredRegion>()));
        public static readonly DependencyProperty DesiredLabelsProperty = DependencyProperty.Register("DesiredLabels", typeof(ObservableCollection<DesiredLabel>), typeof(MainWindow), new PropertyMetadata(new ObservableCollection<DesiredLabel>()));
        public static readonly DependencyProperty FileListProperty = DependencyProperty.Register("FileList", typeof(ObservableCollection<AnnotatedFile>), typeof(MainWindow), new PropertyMetadata(new ObservableCollection<AnnotatedFile>()));

        // Background workers are crucial for operation, as files must first be detected, then headers loaded
        private BackgroundWorker fileDetectionWorker;
        /// <summary>
        /// Drains UnprocessedFiles on a pool thread. FileListChanged starts it only while it is
        /// idle, and FileProcessCompleted restarts it.
        /// </summary>
        private BackgroundWorker fileProcessWorker;
        /// <summary>
        /// Filled on the UI thread and emptied by fileProcessWorker. Both sides lock it to enqueue
        /// or dequeue, while the Count checks read it without the lock.
        /// </summary>
        private Queue<AnnotatedFile> UnprocessedFiles = new Queue<AnnotatedFile>();
        private ModifyGeometryManager ModManager { get; set; }
        private AddGeometryManager AddManager { get; set; }

        private ROIList RegionList
        {
            get { return (ROIList)GetValue(RegionListProperty); }
            set { SetValue(RegionListProperty, value); }
        }
        private LabelList LabelList
        {
            get { return (LabelList)GetValue(LabelListProperty); }
            set { SetValue(LabelListProperty, value); }
        }
        public double CurrentZoom
        {
            get { return (double)GetValue(CurrentZoomProperty); }
            set { SetValue(CurrentZoomProperty, value); }
        }
        private ObservableCollection<DesiredRegion> DesiredRegions
        {
            get { return (ObservableCollection<DesiredRegion>)GetValue(DesiredRegionsProperty); }
            set { SetValue(DesiredRegionsProperty, value); }
        }
        private ObservableCollection<DesiredLabel> DesiredLabels
        {
            get { return (ObservableCollection<DesiredLabel>)GetValue(DesiredLabelsProperty); }
            set { SetValue(DesiredLabelsProperty, value); }
        }
        private ObservableCollection<AnnotatedFile> FileList
        {
            get { return (ObservableCollection<AnnotatedFile>)GetValue(FileListProperty); }
            set { SetValue(FileListProperty, value); }
        }
        private ActiveFile ActiveFile { get; set; }
        private ScreenAdorner screenAdorner { get; set; }
        /// <summary>
        /// While true, RegionsChangedCallback neither recomputes status nor saves, so the bulk
        /// clears and loads in ActiveFileChanged do not write to the file being opened.
        /// </summary>
        private bool SkipRegionChanged;

        public MainWindow()
        {
            InitializeComponent();
            Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            FileList.CollectionChanged += FileListChanged;
            // Current is set before the PropertyChanged handler is attached, so no image load runs
            // for the null start value. FileListChanged reads ActiveFile, so it must exist before
            // the detection worker starts below.
            ActiveFile = new ActiveFile { Current = null };
            ActiveFile.PropertyChanged += ActiveFileChanged;
            // Changes to the contract's region list and to the drawn regions both rerun status and
            // save through the same callback.
            DesiredRegions.CollectionChanged += RegionsChangedCallback;
            RegionList.CollectionChanged += RegionsChangedCallback;
            // The screenAdorner allows for overlay on top of the image being viewed- it will render any ROI items contained in the ROIList
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(image);
            screenAdorner = new ScreenAdorner(image, scrollViewer, this);
            layer.Add(screenAdorner);
            // Bind zoom to the scroll viewer
            Binding binding = new Binding("CurrentZoom")
            {
                Source = scrollViewer
            };
            // CurrentZoom is bound to the scroll viewer's CurrentZoom, so zooming there reaches
            // OnZoomChanged.
            SetBinding(CurrentZoomProperty, binding);
            // Constant event linking
            scrollViewer.MouseMove += ViewerMouseMove;
            scrollViewer.MouseLeftButtonDown += ViewerMouseLeftButtonDown;
            scrollViewer.MouseRightButtonUp += ViewerMouseRightButtonUp;
            scrollViewer.MouseLeftButtonUp += ViewerMouseLeftButtonUp;
            AddManager = new AddGeometryManager();
            AddManager.ROIAdded += ROIAddedCallback;
            // In-progress drawing goes straight to the adorner, so it renders before any region is
            // added to RegionList.
            AddManager.InteractionChanged += screenAdorner.InteractionChanged;
            AddManager.InteractionDataChanged += screenAdorner.InteractionDataChanged;
            ModManager = new ModifyGeometryManager();
            ModManager.ControlPointChanged += screenAdorner.SelectedIndexChanged;
            // Each modification event has two handlers: the window updates RegionList and the
            // adorner redraws. ModificationCompleted replaces the region in RegionList, and that
            // replace raises the collection change that saves the file.
            ModManager.ModificationStarted += ModificationStarted;
            ModManager.ModificationStarted += screenAdorner.ModificationStarted;
            ModManager.ModificationDataChanged += screenAdorner.InteractionDataChanged;
            ModManager.ModificationCompleted += ModificationCompleted;
            ModManager.ModificationCompleted += screenAdorner.ModificationCompleted;
            Binding colorBinding = new Binding("CurrentColor")
            {
                Source = AddManager
            };
            // The adorner's drawing colour follows the colour AddManager takes from the selected
            // region type.
            screenAdorner.SetBinding(ScreenAdorner.CurrentColorProperty, colorBinding);
            // This runs before contract.json is read further down, while DesiredRegions is still
            // empty.
            desiredRoiSelector.SelectedIndex = 0;
            // Index 1 is the first user argument (index 0 is the executable), so starting without
            // one throws here. Windows reads a backslash before a closing quote as an escaped
            // quote, so "C:\data\" arrives as C:\data" and the replace turns it back into
            // C:\data\.
            string current_directory = Environment.GetCommandLineArgs()[1].Replace('"', '\\');
            // The trailing backslash lets DirectoryJson append contract.json directly.
            CurrentDirectory = Path.GetFullPath(current_directory) + '\\';
            if (!Directory.Exists(CurrentDirectory))
            {
                MessageBox.Show($"{CurrentDirectory} not found. The application will exit, please correct your path. This is a temporary message until proper file loading is coded!");
                // The return keeps the contract read and the workers below from running when the
                // directory is missing.
                Application.Current.Shutdown(0);
                return;
            }
            workingDirectoryStatusBox.Text = CurrentDirectory;
            // Read the contract
            using (var sr = new StreamReader(DirectoryJson))
            {
                // ContractJsonConverter yields a mixed list. Only DesiredRegion and DesiredLabel
                // entries are kept, in file order, and anything else is dropped.
                List<object> entries = JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd(), new ContractJsonConverter());
                foreach (object obj in entries)
                {
                    if (obj is DesiredRegion)
                    {
                        DesiredRegions.Add(obj as DesiredRegion);
                    }
                    else if (obj is DesiredLabel)
                    {
                        DesiredLabels.Add(obj as DesiredLabel);
                    }
                }
            }

            fileCountStatusBox.Text = "Finding Files...";
            // Progress reports carry each found path. The worker is started from the UI thread, so
            // ProgressChanged runs FileLoaded there and FileList is added to on the UI thread.
            fileDetectionWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = false
            };
            fileDetectionWorker.DoWork += FileLoadWork;
            fileDetectionWorker.RunWorkerCompleted += FileLoadCompleted;
            fileDetectionWorker.ProgressChanged += FileLoaded;

            completeStatusBox.Text = "";
            // Reports no progress; the work method writes statuses back through
            // Dispatcher.BeginInvoke instead.
            fileProcessWorker = new BackgroundWorker
            {
                WorkerReportsProgress = false,
                WorkerSupportsCancellation = false
            };
            fileProcessWorker.DoWork += FileProcessWork;
            fileProcessWorker.RunWorkerCompleted += FileProcessCompleted;
            // The directory is passed as the work argument, and FileLoadWork reads it back from
            // e.Argument.
            fileDetectionWorker.RunWorkerAsync(CurrentDirectory);
        }

        #region error-handling
        /// <summary>
        /// Handled is left false, so after the two message boxes WPF still treats the exception as
        /// unhandled.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.StackTrace, e.Exception.Message);
            if (e.Exception.InnerException != null)
            {
                MessageBox.Show(e.Exception.InnerException.StackTrace, "INNER Exception:" + e.Exception.InnerException.Message);
            }
        }
        #endregion

        #region file_handling
        public string CurrentDirectory { get; set; }
        /// <summary>
        /// Relies on CurrentDirectory ending in a backslash, as the constructor makes it.
        /// </summary>
        public string DirectoryJson
        {
            get { return CurrentDirectory + "contract.json"; }
        }

        /// <summary>
        /// Runs on the UI thread for each add made by FileLoaded; removals and other actions are
        /// ignored. The first file added while nothing is active becomes ActiveFile.Current, and
        /// its status comes from ActiveFileChanged rather than the worker. Every later file is
        /// queued for the worker.
        /// </summary>
        private void FileListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
            {
                return;
            }
            bool restartProcessWorker = false;
            lock(UnprocessedFiles)
            {
                foreach (var newItem in e.NewItems)
                {
                    if (ActiveFile.Current == null)
                    {
                        // imply the first "new file" is the one currently being worked on, rest go into the queue
                        this.Dispatcher.Invoke(new Action(() =>
                            ActiveFile.Current = newItem as AnnotatedFile
                        ));
                    }
                    else
                    {
                        UnprocessedFiles.Enqueue(newItem as AnnotatedFile);
                        restartProcessWorker = true;
                    }
                }
            }
            // The worker drains the queue until it is empty, so it is only started when it is
            // idle; files enqueued while it runs are picked up by its running loop, or by
            // FileProcessCompleted once the loop has ended.
            if (restartProcessWorker && !fileProcessWorker.IsBusy)
            {
                fileProcessWorker.RunWorkerAsync();
            }
            
            
        }

        /// <summary>
        /// Runs on the UI thread once the work loop ends. Complete, UserComplete and UserIgnore
        /// files count as done. Math.Round rounds halves to even, so 1 of 8 (12.5) shows 12% and 3
        /// of 8 (37.5) shows 38%.
        /// </summary>
        private void FileProcessCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            int totalFiles = FileList.Count;
            int internalComplete = FileList.Where(af => af.Status == AnnotationStatus.Complete || af.Status == AnnotationStatus.UserComplete || af.Status == AnnotationStatus.UserIgnore).Count();
            completeStatusBox.Text = $"{internalComplete} ({(int)Math.Round(internalComplete * 100.0 / totalFiles)}%) Complete";
            // A file queued after the loop ended, while the worker still counted as busy, is taken
            // up by a new run. A run stopped by an error is not repeated.
            if (e.Result is true && UnprocessedFiles.Count > 0)
            {
                fileProcessWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a pool thread. Each pass rereads contract.json into lists of its own, so the
        /// status check never touches the window's DesiredRegions and DesiredLabels. UI-owned
        /// values are read through Dispatcher.Invoke, which waits for the value.
        /// </summary>
        private void FileProcessWork(object sender, DoWorkEventArgs e)
        {
            // Iterate through all the unprocessed files, load their status from their json file if extant, else set as "not analysed"
            try
            {
                // Count is checked without the lock; the dequeue below repeats the check under it.
                while (UnprocessedFiles.Count > 0)
                {
                    // these variables are going to be set by the GUI thread, but must be accessed (read-only) by the worker thread, so keep it there!
                    // There is a possibility for race-conditions if the GUI thread were to do the reading
                    string directoryJson = "";
                    this.Dispatcher.Invoke(new Action(() => directoryJson = DirectoryJson ));
                    List<DesiredRegion> desiredRoiList = new List<DesiredRegion>();
                    List<DesiredLabel> desiredLabelList = new List<DesiredLabel>();
                    using (var sr = new StreamReader(directoryJson))
                    {
                        List<object> entries = JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd(), new ContractJsonConverter());
                        foreach (object obj in entries)
                        {
                            if (obj is DesiredRegion)
                            {
                                desiredRoiList.Add(obj as DesiredRegion);
                            }
                            else if (obj is DesiredLabel)
                            {
                                desiredLabelList.Add(obj as DesiredLabel);
                            }
                        }
                    }

                    AnnotatedFile current = null;
                    lock (UnprocessedFiles)
                    {
                        if (UnprocessedFiles.Count > 0)
                        {
                            current = UnprocessedFiles.Dequeue();
                        }
                    }
                    if (current != null)
                    {
                        string jsonPath = "";
                        this.Dispatcher.Invoke(new Action(() => jsonPath = current.JsonPath));
                        AnnotationStatus newStatus = AnnotationStatus.Unprocessed;
                        if (File.Exists(jsonPath))
                        {
                            try
                            {
                                // Null contract lists leave the colour map empty. The ROI and
                                // label lists are still parsed and passed to the status check.
                                var data = DeserializeRegionList(null, null, jsonPath); // Only header data needed, so don't waste memory
                                // With alterDesiredEnabled false, the status check leaves the
                                // contract objects unchanged.
                                newStatus = VerifyAnnotationStatus(data.Item1, data.Item2, desiredRoiList, data.Item3, desiredLabelList, false);
                                // BeginInvoke queues the update without waiting, so the worker
                                // moves on while the UI thread sets status and header.
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    current.Status = newStatus;
                                    current.Header = data.Item1;
                                }));
                            }
                            catch (JsonReaderException)
                            {
                                // Malformed JSON from JObject.Parse lands here: the file is
                                // deleted and the entry reset to an empty header.
                                MessageBox.Show($"The file {Path.GetFileName(jsonPath)} is corrupted, and will be removed.");
                                File.Delete(jsonPath);
                                newStatus = AnnotationStatus.NotAnnotated;
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    current.Status = newStatus;
                                    current.Header = new AnnotatedFile.Metadata();
                                }));
                            }
                            catch (Exception)
                            {
                                // Any other fault in the file leaves it, and its status, as they
                                // are, and the loop goes on to the next file.
                            }
                            System.Threading.Thread.Sleep(40); // Ensures the user can read the status bar if they skip rapidly
                        }
                        else
                        {
                            newStatus = AnnotationStatus.NotAnnotated;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                current.Status = newStatus;
                                current.Header = new AnnotatedFile.Metadata();
                            }));
                            System.Threading.Thread.Sleep(40);
                        }
                    }
                    else
                    {
                        // Reached when the queue emptied between the loop check and the locked
                        // dequeue.
                        System.Threading.Thread.Sleep(40);
                    }
                }
                // The queue was found empty; FileProcessCompleted looks again for files queued since.
                e.Result = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the selected file. It shows the image and clears the lists with saving suppressed.
        /// If the file has JSON, it refills the lists from it, adding contract defaults and saving
        /// only if any were added. RegionsChangedCore runs last for every non-null file, so status
        /// and the region-type selector are refreshed even when no JSON exists.
        /// </summary>
        private void ActiveFileChanged(object sender, PropertyChangedEventArgs e)
        {
            // As the image must be refreshed immedietly, there is no need to delay this content, as it is registered on a non-low-priority thread
            AnnotatedFile active = ActiveFile.Current;
            // With no file selected there is nothing to load.
            if (active == null)
            {
                return;
            }
            // active.Path is the full path found by FileLoadWork, so the Uri is an absolute file
            // URI.
            BitmapSource src = new BitmapImage(new Uri(active.Path));
            // Sometimes there can be an issue where the resolution is set to some weird default every 96 dpi is the WPF "correct" default)
            // Check the DPI, and resample if its different
            if (src.DpiX != 96.0)
            {
                // WPF lays an image out at pixels × 96 / dpi, so a 3000-pixel-wide image at 300
                // dpi would be 960 units wide. Rebuilding it at 96 dpi gives one layout unit per
                // pixel.
                const int newDpi = 96;
                // Converting to Bgra32 first makes the 4-bytes-per-pixel stride below hold for any
                // source format.
                if (src.Format != PixelFormats.Bgra32)
                {
                    src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                }
                int width = src.PixelWidth;
                int height = src.PixelHeight;
                // For a 1000-pixel-wide image the stride is 4000 bytes, and the buffer holds 4000
                // × height bytes.
                int stride = width * 4; // 4 bytes per pixel - BGRA32
                byte[] pixelData = new byte[stride * height];
                src.CopyPixels(pixelData, stride, 0);
                // reset source to a freeze-able one with a better default dpi
                src = BitmapSource.Create(width, height, newDpi, newDpi, PixelFormats.Bgra32, null, pixelData, stride);
                src.Freeze();
            }
            image.Source = src;
            // Prevent the text block from being mucked with
            SkipRegionChanged = true;
            // Clear out the region list
            RegionList.Clear();
            // Saving must be suppressed here because ActiveFile.Current is already the newly
            // selected file. A save fired by the clear would write empty lists over its JSON
            // before it is read.
            LabelList.Clear();
            // Enable saving
            SkipRegionChanged = false;
            // Load the .json
            if (File.Exists(active.JsonPath))
            {
                try
                {
                    var data = DeserializeRegionList(DesiredRegions, DesiredLabels, active.JsonPath);
                    // The header is taken as read from the file, before any default labels are
                    // added.
                    ActiveFile.Current.Header = data.Item1;

                    // Suppressed again so that adding each loaded region does not rewrite the file
                    // once per item.
                    SkipRegionChanged = true;
                    foreach (ROI r in data.Item2)
                    {
                        RegionList.Add(r);
                    }
                    foreach (Label l in data.Item3)
                    {
                        LabelList.Add(l);
                    }
                    // Adds contract defaults for labels the file lacks. These adds raise no save,
                    // so the file is stamped and written here when anything was added.
                    bool updated = PopulateLabelDefaults();
                    if (updated)
                    {
                        StampActiveFile();
                        SerializeRegionList(ActiveFile.Current.Header, RegionList, LabelList, active.JsonPath);
                    }
                    SkipRegionChanged = false;
                    statusBox.Text = $"Loaded{(updated ? " and Updated" : "")}:  {ActiveFile.Current.Name}";
                }
                catch (JsonReaderException)
                {
                    // Only malformed JSON is handled here. The file is deleted and the regions are
                    // cleared without saving.
                    MessageBox.Show($"The file {Path.GetFileName(active.JsonPath)} is corrupted, and will be removed.");
                    File.Delete(active.JsonPath);
                    SkipRegionChanged = true;
                    RegionList.Clear();
                    SkipRegionChanged = false;
                    active.Status = AnnotationStatus.NotAnnotated;
                }
            }
            // Does not save. It recomputes the new file's status and resets the contract's enabled
            // flags.
            RegionsChangedCore();
        }

        /// <summary>
        /// Adds a label holding the contract default for each desired label that has a Default and
        /// no label of that name yet, and returns true if any was added. An existing label keeps
        /// its value even when it differs from the default.
        /// </summary>
        private bool PopulateLabelDefaults()
        {
            bool savenecessary = false;
            // Add "default" labels if they don't exist:
            foreach(DesiredLabel dl in DesiredLabels)
            {
                if(dl.Default != null && LabelList.Where(l => l.Name == dl.Name).ToList().Count == 0)
                {
                    LabelList.Add(new Label(dl.Name, dl.Default));
                    savenecessary = true;
                }
            }
            return savenecessary;
        }

        private void FileListSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A tree item that is not an AnnotatedFile yields null, which ActiveFileChanged and
            // RegionsChangedCallback both treat as nothing to do.
            AnnotatedFile file = (sender as TreeView).SelectedItem as AnnotatedFile;
            ActiveFile.Current = file;
        }

        private void FileLoaded(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread for each progress report. The Add raises FileListChanged,
            // which activates or queues the file.
            string fullpath = e.UserState as string;
            FileList.Add(new AnnotatedFile
            {
                Path = fullpath
            });
        }

        /// <summary>
        /// Shows Analysing Files... only while the process worker still runs; FileProcessCompleted
        /// later replaces it with the completion count.
        /// </summary>
        private void FileLoadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            fileCountStatusBox.Text = $"{FileList.Count} files";
            if (fileProcessWorker.IsBusy)
            {
                completeStatusBox.Text = "Analysing Files...";
            }
        }

        /// <summary>
        /// Lists only the top level of the directory, sorted with the default string comparer. Each
        /// file whose lower-cased extension is in the set is reported, so .JPG matches too.
        /// FileLoaded reads only the path in UserState, not the progress value 1.
        /// </summary>
        private void FileLoadWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            HashSet<string> acceptable = new HashSet<string> { ".jpg", ".jpeg", ".png", ".tif", ".tiff" };
            List<string> filenames = Directory.EnumerateFiles(e.Argument as string).ToList();
            filenames.Sort();
            foreach (string fullpath in filenames)
            {
                string ext = Path.GetExtension(fullpath).ToLower();
                if (acceptable.Contains(ext))
                {
                    worker.ReportProgress(1, fullpath);
                    System.Threading.Thread.Sleep(10);
                }
            }
        }
        #endregion

        #region annotation_file_handling
        /// <summary>
        /// Counts regions per name and geometry type. Tuple compares by value, so two regions named
        /// A of one type and one named A of another give two keys, with counts 2 and 1.
        /// </summary>
        private static Dictionary<Tuple<string, GeometryType>, int> CalculateRegionCounts(IEnumerable<ROI> regions)
        {
            Dictionary<Tuple<string, GeometryType>, int> regionCounts = new Dictionary<Tuple<string, GeometryType>, int>();
            foreach (ROI r in regions)
            {
                Tuple<string, GeometryType> pair = new Tuple<string, GeometryType>(r.Name, r.Type);
                if (regionCounts.ContainsKey(pair))
                {
                    regionCounts[pair]++;
                }
                else
                {
                    regionCounts.Add(pair, 1);
                }
            }
            return regionCounts;
        }

        /// <summary>
        /// Ignore outranks Complete, and either flag returns before any counting. Otherwise each
        /// contract region type is checked in turn. A count at or above Maximum marks the type
        /// full, clearing its IsEnabled when alterDesiredEnabled is set. A count below Minimum, or
        /// a missing type with Minimum above zero, makes the file incomplete. Regions outside the
        /// contract are ignored. Complete needs every desired label present, and any present label
        /// counts as found. With no regions the result is at most Incomplete, even when every label
        /// is set.
        /// </summary>
        internal static AnnotationStatus VerifyAnnotationStatus(AnnotatedFile.Metadata metadata, IEnumerable<ROI> regions,
                                                               IEnumerable<DesiredRegion> desiredR, 
                                                               IEnumerable<Label> labels, IEnumerable<DesiredLabel> desiredL,
                                                               bool alterDesiredEnabled)
        {
            // This method is used to determine the status of the annotation, referencing a list of regions versus a contract
            // Allow overriding completion to show a 100% complete product!
            if (metadata.Ignore)
            {
                return AnnotationStatus.UserIgnore;
            }
            else if (metadata.Complete)
            {
                return AnnotationStatus.UserComplete;
            }

            Dictionary<Tuple<string, GeometryType>, int> regionCounts = CalculateRegionCounts(regions);
            bool foundAny, fullyComplete;
            // With no regions, every contract type is allowed again.
            if (regionCounts.Count == 0)
            {
                if (alterDesiredEnabled)
                {
                    foreach (DesiredRegion dr in desiredR)
                    {
                        dr.IsEnabled = true;
                    }
                }
                foundAny = false;
                fullyComplete = false;
            }
            else
            {
                foundAny = true;
                fullyComplete = true;
                // The contract contains explicit counts for the various things
                foreach (DesiredRegion dr in desiredR)
                {
                    Tuple<string, GeometryType> feature = new Tuple<string, GeometryType>(dr.Name, dr.Type);
                    bool maxReached = false;
                    // Handle region counts
                    if (regionCounts.ContainsKey(feature))
                    {
                        int count = regionCounts[feature];
                        // Example: with Minimum 1, Maximum 2 and two matching regions, maxReached
                        // is true and the file stays complete. With none, the missing branch below
                        // makes it incomplete.
                        if (count >= dr.Maximum)
                        {
                            maxReached = true;
                        }
                        // If the list of regions contains this item, and it is below the minimum, it isn't complete
                        if (count < dr.Minimum)
                        {
                            fullyComplete = false;
                        }
                    }
                    else if (dr.Minimum > 0) // totally missing
                    {
                        maxReached = false;
                        fullyComplete = false;
                    }
                    if (alterDesiredEnabled)
                    {
                        dr.IsEnabled = !maxReached;
                    }
                }
            }
            // Handle labels
            foreach (DesiredLabel dl in desiredL)
            {
                bool isSet = false;
                if (labels.Count() > 0)
                {
                    List<Label> ll = labels.Where(l => l.Name == dl.Name).ToList();
                    if (ll.Count >= 1)
                    {
                        Label l = ll[0];
                        if (alterDesiredEnabled)
                        {
                            // IndexOf gives -1 when the stored value is not in the contract's
                            // list.
                            dl.ValueIndex = dl.ValueList.IndexOf(l.Value);
                        }
                        isSet = true;
                        foundAny = true;
                        continue; // don't trip the "not-set" clause below
                    }
                }
                
                // A label missing from the file clears the contract's selection, when the call may
                // alter it.
                if(!isSet && dl.ValueIndex != -1)
                {
                    if (alterDesiredEnabled)
                    {
                        dl.ValueIndex = -1;
                    }
                }
                fullyComplete = false;
            }
            // Update the GUI trackers
            if (fullyComplete)
            {
                return AnnotationStatus.Complete;
            }
            else if (foundAny)
            {
                return AnnotationStatus.Incomplete;
            }
            else if (!foundAny)
            {
                return AnnotationStatus.NotAnnotated;
            }
            return AnnotationStatus.Unprocessed;
        }

        /// <summary>
        /// Needs ActiveFile.Current set; each caller checks it first. Status is recomputed with
        /// alterDesiredEnabled true, which updates IsEnabled on DesiredRegions and ValueIndex on
        /// DesiredLabels.
        /// </summary>
        private void RegionsChangedCore()
        {
            AnnotationStatus previous = ActiveFile.Current.Status;
            AnnotationStatus next = VerifyAnnotationStatus(ActiveFile.Current.Header, RegionList, DesiredRegions, LabelList, DesiredLabels, true);
            ActiveFile.Current.Status = next;
            // Update the complete file statistics
            if (previous != next && !fileProcessWorker.IsBusy && !fileDetectionWorker.IsBusy)
            {
                int totalFiles = FileList.Count;
                int complete = FileList.Where(af => af.Status == AnnotationStatus.Complete || af.Status == AnnotationStatus.UserComplete || af.Status == AnnotationStatus.UserIgnore).Count();
                completeStatusBox.Text = $"{complete} ({(int)Math.Round(complete * 100.0 / totalFiles)}%) Complete";
            }
            // Update the ROI type selector
            var selected = desiredRoiSelector.SelectedItem as DesiredRegion;
            // When the selected type has just been disabled, or nothing is selected, the loop runs
            // from the end down, so last ends on the lowest enabled index. Flags [false, true,
            // true] give 1, and none enabled gives -1.
            if ((selected != null && !selected.IsEnabled) || desiredRoiSelector.SelectedIndex == -1)
            {
                int last = -1;
                for (int i = DesiredRegions.Count - 1; i >= 0; i--)
                {
                    if (DesiredRegions[i].IsEnabled)
                    {
                        last = i;
                    }
                }
                if (last != desiredRoiSelector.SelectedIndex)
                {
                    desiredRoiSelector.SelectedIndex = last;
                }
            }
        }

        private void RegionsChangedCallback(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Fires for changes to DesiredRegions and RegionList, and is also called directly with
            // null arguments, which it does not read. It recomputes status, stamps the user and
            // times, then rewrites the whole file.
            if (SkipRegionChanged || ActiveFile.Current == null)
            {
                return;
            }

            RegionsChangedCore();
            // Save the new metadata immedietly
            StampActiveFile();
            SerializeRegionList(ActiveFile.Current.Header, RegionList, LabelList, ActiveFile.Current.JsonPath);
            statusBox.Text = $"Saved:  {ActiveFile.Current.Name}, {DateTime.Now.ToString("HH:mm:ss")}";
        }

        private void ModificationStarted(int roiIndex)
        {
            // -1 means no region is being modified.
            if(roiIndex != -1)
            {
                RegionList[roiIndex].UnderModification = true;
            }
        }
        private void ModificationCompleted(int roiIndex, int controlPointIndex, ROI newRegion)
        {
            // Replacing through the indexer raises a Replace change, which RegionsChangedCallback
            // turns into a save.
            RegionList[roiIndex] = newRegion;
        }

        /// <summary>
        /// Metadata is a value type (it is used as a nullable), so write is a copy. The final
        /// assignment stores the new user and times back on the active file. Created is set only
        /// once, Modified on every call.
        /// </summary>
        private void StampActiveFile(AnnotatedFile.Metadata? metadata = null)
        {
            AnnotatedFile.Metadata write = (metadata.HasValue) ? metadata.Value : ActiveFile.Current.Header;
            
            // Update the owner info
            write.User = Environment.UserName; // User must be constant for the file, must always reflect most recent toucher
            if (!write.Created.HasValue)
            {
                write.Created = DateTime.Now;
            }
            write.Modified = DateTime.Now;

            ActiveFile.Current.Header = write;
        }

        /// <summary>
        /// Writes the regions, then the labels, into one data array next to the metadata. The
        /// anonymous object's property names, metadata and data, are the keys DeserializeRegionList
        /// looks up. File.CreateText replaces any earlier file.
        /// </summary>
        internal static void SerializeRegionList(AnnotatedFile.Metadata metadata, IEnumerable<ROI> regions, IEnumerable<Label> labels, string jsonPath)
        {
            List<object> items = regions.Select(r => (object)r).ToList();
            items.AddRange(labels.Select(l => (object)l));
            using (StreamWriter sw = File.CreateText(jsonPath))
            {
                JsonSerializer serializer = new JsonSerializer
                {
                    Formatting = Formatting.Indented
                };
                serializer.Serialize(
                    sw,
                    new { metadata, data = items }
                    );
            }
        }
        /// <summary>
        /// Returns the header, regions and labels of one file. Contract names are mapped to colours
        /// for ROIJSonConverter. Malformed text makes JObject.Parse throw JsonReaderException, the
        /// case in which callers delete the file; other failures pass on to the caller.
        /// </summary>
        internal static Tuple<AnnotatedFile.Metadata, List<ROI>, List<Label>> DeserializeRegionList(IEnumerable<DesiredRegion> desiredR, IEnumerable<DesiredLabel> desiredL, string jsonPath)
        {
            // Colors need to be updated if/when the contract is deserialized
            Dictionary<string, Color> attributeMapping = new Dictionary<string, Color>();
            if (desiredR != null)
            {
                foreach(DesiredRegion dr in desiredR)
                {
                    // Dictionary.Add throws on a repeated name, so region and label names must be
                    // unique across the whole contract.
                    attributeMapping.Add(dr.Name, dr.Color);
                }
            }
            if(desiredL != null)
            {
                foreach (DesiredLabel dl in desiredL)
                {
                    attributeMapping.Add(dl.Name, dl.Color);
                }
            }
            AnnotatedFile.Metadata metadata;
            List<ROI> regions = new List<ROI>();
            List<Label> labels = new List<Label>();
            using (StreamReader r = new StreamReader(jsonPath))
            {
                string json = r.ReadToEnd();
                JObject root = JObject.Parse(json);
                // A missing metadata or data key makes the indexer return null, and ToString then
                // throws.
                metadata = JsonConvert.DeserializeObject<AnnotatedFile.Metadata>(root["metadata"].ToString());
                List<object> objs = JsonConvert.DeserializeObject<List<object>>(root["data"].ToString(), new ROIJSonConverter(attributeMapping));
                foreach (object obj in objs)
                {
                    if (obj is ROI)
                    {
                        regions.Add(obj as ROI);
                    }
                    else if (obj is Label)
                    {
                        labels.Add(obj as Label);
                    }
                }
            }
            return new Tuple<AnnotatedFile.Metadata, List<ROI>, List<Label>>(metadata, regions, labels);
        }
        #endregion
        #region imageCanvas_handling

        /*
         * Register "add" through the add manager, which returns a geometry object
         * Defer "modify" to the modify manager, passing it the region list, which it will change as neccesary
         * Visual representation of the region list will update automatically, as the adorner renders it in the OnRender method - no need for a refresh!
         * 
         * 
         * */
        
        // When the ROI has completed the "add" process it will be passed up and thrown into the ROIList
        private void ROIAddedCallback(ROI region)
        {
            // Adding raises a RegionList change, so RegionsChangedCallback saves the new region.
            RegionList.Add(region);
        }

        private void ViewerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while the context menu is open. With no region index held by the
            // modify manager, the click goes to the add manager; otherwise the modify manager gets
            // it along with the current regions.
            if (ModManager.ContextMenuOpen)
            {
                return;
            }
            if (ModManager.ROIIndex == -1)
            {
                AddManager.LeftDown(e.GetPosition(image));
            }
            else
            {
                ModManager.LeftDown(e.GetPosition(image), RegionList, DesiredRegions);
            }
        }

        private void ViewerMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // bring up the context menu, if we're not drawing a new annotation
            // context menus will only be for: Delete this point// Delete this shape
            if(!AddManager.IsDragging && !ModManager.UnderModification && ModManager.ROIIndex != -1 && ModManager.ControlPointIndex != -1)
            {
                // SetVisibility on the item based on if you even can delete the point, always allow deleting the shape
                if (scrollViewer.ContextMenu.Items[0] is MenuItem mi)
                {
                    mi.Visibility = ModManager.CanDeletePoint(RegionList) ? Visibility.Visible : Visibility.Collapsed;
                }
                ModManager.ContextMenuOpen = true;
                scrollViewer.ContextMenu.IsOpen = true;
            }
            e.Handled = true;
        }

        private void ViewerMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ModManager.ContextMenuOpen)
            {
                return;
            }
            // While a modification is under way, the release goes to the modify manager; otherwise
            // it goes to the add manager.
            if (!ModManager.UnderModification)
            {
                AddManager.LeftUp(e.GetPosition(image), DesiredRegions);
            }
            else
            {
                ModManager.LeftUp(e.GetPosition(image), RegionList, DesiredRegions);
            }
        }

        private void ViewerMouseMove(object sender, MouseEventArgs e)
        {
            // Do not process actions if the context meny is shown
            if(scrollViewer.ContextMenu.IsOpen)
            {
                return;
            }
            // Drag have priority - always update if the mouse is dragging
            if (AddManager.IsDragging)
            {
                AddManager.Move(e.GetPosition(image));
            }
            // Modify only if there is no drag
            if (!AddManager.IsDragging)
            {
                // With no add-drag active, the modify manager gets the position and the regions.
                ModManager.Move(e.GetPosition(image), RegionList, DesiredRegions);
            }
        }

        private void SetScale(double scale)
        {
            // A zoom of 2.0 gives both managers a scale of 0.5.
            ModManager.Scale = scale;
            AddManager.Scale = scale;
        }
        /// <summary>
        /// Static because it is the property-changed callback; it forwards to the instance.
        /// </summary>
        private static void OnZoomChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as MainWindow)?.SetScale(1.0 / (double)args.NewValue);
        }

        private void RemovePoint_Click(object sender, RoutedEventArgs e)
        {
            // Delete the point in the ROI at the index stored
            ModManager.RemoveControlPoint(RegionList);
            // Deleting a point changes the region in place, with no collection change to save it.
            RegionsChangedCallback(sender, null);
        }

        private void RemoveROI_Click(object sender, RoutedEventArgs e)
        {
            // The index is read before SignalRemoveROI, and RemoveAt raises the change that saves
            // the file.
            RegionList.RemoveAt(ModManager.ROIIndex);
            ModManager.SignalRemoveROI();
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Lets mouse clicks through again once the menu closes.
            ModManager.ContextMenuOpen = false;
        }

        private void ROISelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // -1 disables adding. The selector's index is used to look up DesiredRegions, so its
            // items must be in the same order.
            if (desiredRoiSelector.SelectedIndex == -1)
            {
                AddManager.IsEnabled = false;
                return;
            }
            DesiredRegion selected = DesiredRegions[desiredRoiSelector.SelectedIndex];
            AddManager.IsEnabled = true;
            AddManager.Mode = selected.Type;
            AddManager.CurrentColor = selected.Color;
            AddManager.CurrentName = selected.Name;
        }

        private void HiddenToggle(object sender, RoutedEventArgs e)
        {
            screenAdorner.InvalidateVisual();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if(ActiveFile.Current == null)
            {
                return;
            }
            bool changed = false;
            // header is a copy of the struct; the toggles reach the file through
            // StampActiveFile(header).
            AnnotatedFile.Metadata header = ActiveFile.Current.Header;
            switch (e.Key) // Don't save on modifier presses
            {
                case Key.C:
                    header.Complete = !header.Complete;
                    changed = true;
                    break;
                case Key.I:
                    header.Ignore = !header.Ignore;
                    changed = true;
                    break;
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.System: // alt trips this
                    return;
                default:
                    foreach(DesiredLabel dl in DesiredLabels)
                    {
                        if (e.Key == dl.Shortcut)
                        {
                            switch(Keyboard.Modifiers)
                            {
                                case ModifierKeys.Control:
                                    UpdateLabel(dl, -1, false);
                                    break;
                                case ModifierKeys.Alt | ModifierKeys.Control:
                                    UpdateLabel(dl, 0, true);
                                    break;
                                default:
                                    UpdateLabel(dl, +1, false);
                                    break;
                            }
                            changed = true;
                        }
                    }
                    break;
            }

            if (changed)
            {
                // Save the new metadata immedietly
                StampActiveFile(header);
                // Status is recomputed after the stamped header is stored, so the toggled flags
                // count before the save.
                RegionsChangedCore();
                SerializeRegionList(ActiveFile.Current.Header, RegionList, LabelList, ActiveFile.Current.JsonPath);
                statusBox.Text = $"Saved:  {ActiveFile.Current.Name}, {DateTime.Now.ToString("HH:mm:ss")}";
            }
        }

        #endregion

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void desiredLabelSelector_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the list item under the click. Left steps that label forward and right steps
            // it back, then RegionsChangedCallback saves. Other buttons do nothing, and the event
            // is not marked handled.
            DependencyObject o = e.OriginalSource as DependencyObject;
            if(ItemsControl.ContainerFromElement(desiredLabelSelector, o) is ListBoxItem lbi)
            {
                if(lbi.DataContext is DesiredLabel dl)
                {
                    switch (e.ChangedButton)
                    {
                        case MouseButton.Left:
                            UpdateLabel(dl, 1, false);
                            RegionsChangedCallback(sender, null);
                            return;
                        case MouseButton.Right:
                            UpdateLabel(dl, -1, false);
                            RegionsChangedCallback(sender, null);
                            return;
                    }

                }
            }
        }
        private void UpdateLabel(DesiredLabel desiredL, int offset, bool clear)
        {
            // Finds the label by name. clear removes it and resets ValueIndex. An existing label
            // moves offset steps through ValueList, wrapping around. A missing one is created at
            // the first value for a positive offset, otherwise at the last. Values change in place
            // with no collection change, so callers save themselves. ValueList must not be empty.
            Label l = null;
            if (LabelList != null)
            {
                for (int i = 0; i < LabelList.Count; i++)
                {
                    if (LabelList[i].Name == desiredL.Name)
                    {
                        l = LabelList[i];
                        if (clear)
                        {
                            LabelList.RemoveAt(i);
                            desiredL.ValueIndex = -1;
                            return;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            if (l != null)
            {
                // Adding Count keeps the sum non-negative. With 3 values, index 0 and offset -1
                // give (0 + 3 - 1) % 3 = 2, and index -1 with offset +1 gives 0.
                desiredL.ValueIndex = ((desiredL.ValueIndex + desiredL.ValueList.Count) + offset) % desiredL.ValueList.Count;
                l.Value = desiredL.ValueList[desiredL.ValueIndex];
                return;
            }
            if (clear)
            {
                // A label that is not present has nothing to clear.
                return;
            }
            desiredL.ValueIndex = (offset > 0) ? 0 : desiredL.ValueList.Count - 1;
            l = new Label(desiredL.Name, desiredL.ValueList[desiredL.ValueIndex]);
            LabelList.Add(l);
        }
    }
}
