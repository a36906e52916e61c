/*
 * Defines what annotation reads and keeps: contract entries naming the labels and regions a task
 * asks for, saved labels and regions read back from a file's JSON, and a WPF-bound record of each
 * annotated file. ContractJsonConverter reads one contract entry and, by its Type key, builds a
 * DesiredLabel or a DesiredRegion. ROIJSonConverter does the same for saved entries, giving a
 * Label or one of the ROI shapes. DesiredLabel and DesiredRegion derive a lighter fill and a
 * darker border brush from their Color through coercion, and AnnotatedFile derives Name and
 * JsonPath from Path the same way.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;
using Annotation.Geometry;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Annotation.Labelling
{
    /*
     * 
     * The Annotated file is the endpoint for xaml binding
     * to all other elements in the file for display, also to metadata
     * 
     */

    /*
     * 
     * Basic annotations used internally, control the sorts of
     * serializations I would like to support - these classes closely parallel
     * the things we deserialize from .json
     * 
     */

    [DataContract]
    class Label : AttributedObject
    {
        /// <summary>
        /// Json.NET picks this public parameterless constructor when ROIJSonConverter calls
        /// ToObject&lt;Label&gt;, so a Value missing from the JSON stays at the empty string and is
        /// then rejected there.
        /// </summary>
        public Label() : this("", "")
        {
        }

        public Label(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Get-only and always "Label", so it is written second after Name but never read back;
        /// ROIJSonConverter reads the same key from the raw JSON to pick this class.
        /// </summary>
        [JsonProperty(Order = 2)]
        [DataMember]
        public string Type
        {
            get
            {
                return "Label";
            }
        }

        /// <summary>
        /// An empty Value matches the declared default and is left out when written; the class is a
        /// DataContract, so only members marked DataMember or JsonProperty take part in JSON at
        /// all.
        /// </summary>
        [DefaultValue("")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, Order = 3)]
        [DataMember]
        public string Value
        { get; set; }

    }

    /*
     * 
     * 
     * Contract Converters - deal with the standardized .json files that describe what annotations are supported for this task
     * 
     */

    class ActiveFile : INotifyPropertyChanged
    {
        private AnnotatedFile currentFile;

        /// <summary>
        /// Holds the one file being shown; the setter raises PropertyChanged on every assignment,
        /// even when the same file is assigned again.
        /// </summary>
        public AnnotatedFile Current
        {
            get
            {
                return this.currentFile;
            }
            set
            {
                this.currentFile = value;
                this.NotifyPropertyChanged("Current");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached; the name passed must match the
        /// property name for bindings to refresh.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

    }

    /// <summary>
    /// Dependency properties let XAML bind to a file's details; Path is the one input that drives
    /// others, since its change callback re-coerces Name and JsonPath.
    /// </summary>
    public class AnnotatedFile : DependencyObject
    {

        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof(string), typeof(AnnotatedFile), new PropertyMetadata(String.Empty, OnPathPropertyChanged));
        public string Path
        {
            get { return (string)GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }

        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(AnnotatedFile), new PropertyMetadata(String.Empty, null, OnNameCoerceValue));
        /// <summary>
        /// Ignores the value being set and returns Path's file name without extension, e.g. Path
        /// C:\data\img01.png gives img01, so Name always follows Path rather than any assignment.
        /// </summary>
        private static object OnNameCoerceValue(DependencyObject d, object baseValue)
        {
            var container = (AnnotatedFile)d;
            return System.IO.Path.GetFileNameWithoutExtension(container.Path);
        }
        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        /// <summary>
        /// Default is a zeroed Metadata: null dates and User, with Complete and Ignore false.
        /// Metadata is a struct, so Header hands back a copy; change a field on a local copy and
        /// assign the whole struct back.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(Metadata), typeof(AnnotatedFile), new PropertyMetadata(new Metadata()));

        [DataContract]
        public struct Metadata
        {
            [DataMember]
            public DateTime? Created { get; set; }

            [DataMember]
            public DateTime? Modified { get; set; }

            [DataMember]
            public string User { get; set; }

            /// <summary>
            /// Complete and Ignore are left out of JSON while false, and a missing key reads as
            /// false.
            /// </summary>
            [DataMember]
            [DefaultValue(false)]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool Complete { get; set; }

            [DataMember]
            [DefaultValue(false)]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool Ignore { get; set; }

        }
        public Metadata Header
        {
            get { return (Metadata)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public static readonly DependencyProperty JsonPathProperty = DependencyProperty.Register("JsonPath", typeof(string), typeof(AnnotatedFile), new PropertyMetadata(String.Empty, null, OnJsonPathCoerceValue));
        /// <summary>
        /// Same pattern as Name: Path with its extension swapped, e.g. C:\data\img01.png gives
        /// C:\data\img01.json; a Path with no extension just gains .json.
        /// </summary>
        private static object OnJsonPathCoerceValue(DependencyObject d, object baseValue)
        {
            var container = (AnnotatedFile)d;
            var path = container.Path;
            return System.IO.Path.ChangeExtension(path, ".json");
        }
        public string JsonPath
        {
            get { return (string)GetValue(JsonPathProperty); }
            set { SetValue(JsonPathProperty, value); }
        }

        /// <summary>
        /// Every file starts Unprocessed until Status is set.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(AnnotationStatus), typeof(AnnotatedFile), new PropertyMetadata(AnnotationStatus.Unprocessed));
        public AnnotationStatus Status
        {
            get { return (AnnotationStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// A plain CLR property, not a dependency property: it starts null unless assigned, and
        /// replacing the collection raises no change notice; only changes inside an
        /// ObservableCollection are observed.
        /// </summary>
        public ObservableCollection<AnnotatedFile> Children { get; set; }

        /// <summary>
        /// Without these two calls Name and JsonPath would keep the values derived from the
        /// previous Path, because coercion runs only on SetValue or CoerceValue.
        /// </summary>
        private static void OnPathPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(NameProperty);
            d.CoerceValue(JsonPathProperty);
        }

    }

    /*
     * 
     * This generic class exists to standardize the things which have names
     * 
     */

    [DataContract]
    internal class AttributedObject
    {
        /// <summary>
        /// Order 1 puts Name first in written JSON for Label.
        /// </summary>
        [DataMember]
        [JsonProperty(Order = 1)]
        public string Name
        { get; set; }
    }

    /*
     * 
     * Contract Definitions - The standardized class deserialized from .json
     * 
     */

    [DataContract]
    internal class DesiredLabel : DependencyObject
    {

        /// <summary>
        /// DesiredLabel is one label a contract asks for, with its allowed values and keyboard
        /// shortcut; ContractJsonConverter fills it by hand rather than through these DataMember
        /// attributes.
        /// </summary>
        [DataMember]
        public string Name
        {
            get
            {
                return (string)GetValue(NameProperty);
            }
            set
            {
                SetValue(NameProperty, value);

            }
        }

        public static readonly DependencyProperty NameProperty
            = DependencyProperty.Register("Name", typeof(string), typeof(DesiredLabel), new PropertyMetadata(""));

        [DataMember]
        public Key Shortcut
        {
            get
            {
                return (Key)GetValue(ShortcutProperty);
            }
            set
            {
                SetValue(ShortcutProperty, value);
            }
        }

        /// <summary>
        /// Key.None until a contract supplies a Shortcut name.
        /// </summary>
        public static readonly DependencyProperty ShortcutProperty
            = DependencyProperty.Register("Shortcut", typeof(Key), typeof(DesiredLabel), new PropertyMetadata(Key.None));

        [DataMember]
        public ObservableCollection<string> ValueList
        {
            get
            {
                return (ObservableCollection<string>)GetValue(ValueListProperty);
            }
            set
            {
                SetValue(ValueListProperty, value);

            }
        }

        /// <summary>
        /// This default collection is a single instance created at registration, shared by every
        /// DesiredLabel whose ValueList is never assigned; ContractJsonConverter always assigns a
        /// new one.
        /// </summary>
        public static readonly DependencyProperty ValueListProperty
            = DependencyProperty.Register("ValueList", typeof(ObservableCollection<string>), typeof(DesiredLabel), new PropertyMetadata(new ObservableCollection<string>()));

        [DataMember]
        public int ValueIndex
        {
            get
            {
                return (int)GetValue(ValueIndexProperty);
            }
            set
            {
                SetValue(ValueIndexProperty, value);

            }
        }

        /// <summary>
        /// ContractJsonConverter does not set ValueIndex, so labels read from a contract start at
        /// -1.
        /// </summary>
        public static readonly DependencyProperty ValueIndexProperty
            = DependencyProperty.Register("ValueIndex", typeof(int), typeof(DesiredLabel), new PropertyMetadata(-1));

        /// <summary>
        /// A plain property: set by ContractJsonConverter to a member of ValueList, or null when
        /// the contract gives no Default.
        /// </summary>
        [DataMember]
        public String Default
        {
            get; set;
        }

        /// <summary>
        /// Not a DataMember, so never read from the contract; it starts false.
        /// </summary>
        public bool IsLabelled
        {
            get
            {
                return (bool)GetValue(IsLabelledProperty);
            }
            set
            {
                SetValue(IsLabelledProperty, value);
            }
        }

        public static readonly DependencyProperty IsLabelledProperty
            = DependencyProperty.Register("IsLabelled", typeof(bool), typeof(DesiredLabel), new PropertyMetadata(false));


        /// <summary>
        /// Setting Color through this setter re-runs both brush coercions so the fill and border
        /// follow it; writing ColorProperty by SetValue or a binding skips this setter and leaves
        /// the brushes as they were.
        /// </summary>
        [DataMember]
        public Color Color
        {
            get
            {
                return (Color)GetValue(ColorProperty);
            }
            set
            {
                SetValue(ColorProperty, value);
                CoerceValue(BackgroundProperty);
                CoerceValue(BorderBrushProperty);
            }
        }

        public static readonly DependencyProperty ColorProperty
            = DependencyProperty.Register("Color", typeof(Color), typeof(DesiredLabel), new PropertyMetadata(Colors.Red));

        /// <summary>
        /// Lightens each channel by 50, capped at 255, and forces full opacity; e.g. Color (200,
        /// 30, 0) gives (250, 80, 50) and (230, 30, 0) gives (255, 80, 50). The brush is frozen so
        /// it cannot change afterwards and can be shared across threads.
        /// </summary>
        private static Object onCoerceBackground(DependencyObject d, Object baseValue)
        {
            if (!(d is DesiredLabel coercingObject))
            {
                return baseValue;
            }

            Color baseColor = coercingObject.Color;
            byte R = baseColor.R;
            byte G = baseColor.G;
            byte B = baseColor.B;

            SolidColorBrush background = new SolidColorBrush(
                Color.FromArgb(255,
                (byte)Math.Min(255, R + 50),
                (byte)Math.Min(255, G + 50),
                (byte)Math.Min(255, B + 50)
                ));

            if (background.CanFreeze)
            {
                background.Freeze();
            }

            return background;
        }

        /// <summary>
        /// Read-only wrapper: the value only changes through coercion from Color.
        /// </summary>
        public SolidColorBrush Background
        {
            get
            {
                return (SolidColorBrush)GetValue(BackgroundProperty);
            }
        }

        /// <summary>
        /// Coercion does not run on the default, so until Color is assigned through its setter the
        /// fill is plain Brushes.Red and the border Brushes.DarkRed.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(SolidColorBrush), typeof(DesiredLabel), new PropertyMetadata(Brushes.Red, null, onCoerceBackground));

        /// <summary>
        /// Darkens each channel by 150, floored at 0, opaque; e.g. (200, 30, 0) gives (50, 0, 0),
        /// so any colour with every channel at or below 150 gets a black border.
        /// </summary>
        private static Object onCoerceBorderBrush(DependencyObject d, Object baseValue)
        {
            if (!(d is DesiredLabel coercingObject))
            {
                return baseValue;
            }

            Color baseColor = coercingObject.Color;
            byte R = baseColor.R;
            byte G = baseColor.G;
            byte B = baseColor.B;

            SolidColorBrush borderBrush = new SolidColorBrush(
                Color.FromArgb(255,
                (byte)Math.Max(0, R - 150),
                (byte)Math.Max(0, G - 150),
                (byte)Math.Max(0, B - 150)
                ));

            if (borderBrush.CanFreeze)
            {
                borderBrush.Freeze();
            }

            return borderBrush;
        }

        public SolidColorBrush BorderBrush
        {
            get
            {
                return (SolidColorBrush)GetValue(BorderBrushProperty);
            }
        }

        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(SolidColorBrush), typeof(DesiredLabel), new PropertyMetadata(Brushes.DarkRed, null, onCoerceBorderBrush));
    }

    /// <summary>
    /// Describes one region a contract asks for; ContractJsonConverter builds it by plain
    /// deserialisation, so only members marked DataMember or JsonProperty are read, and Hidden and
    /// IsEnabled keep their defaults.
    /// </summary>
    [DataContract]
    internal class DesiredRegion : DependencyObject
    {

        [DataMember]
        public string Name
        {
            get
            {
                return (string)GetValue(NameProperty);
            }
            set
            {
                SetValue(NameProperty, value);

            }
        }

        public static readonly DependencyProperty NameProperty
            = DependencyProperty.Register("Name", typeof(string), typeof(DesiredRegion), new PropertyMetadata(""));

        /// <summary>
        /// Read from the same Type key that ContractJsonConverter uses to choose this class, so its
        /// text must be a GeometryType name such as Box.
        /// </summary>
        [DataMember]
        public GeometryType Type
        {
            get
            {
                return (GeometryType)GetValue(TypeProperty);
            }
            set
            {
                SetValue(TypeProperty, value);

            }
        }

        public static readonly DependencyProperty TypeProperty
            = DependencyProperty.Register("Type", typeof(GeometryType), typeof(DesiredRegion), new PropertyMetadata(GeometryType.Point));

        /// <summary>
        /// Hidden starts false and IsEnabled true; neither is in the contract.
        /// </summary>
        public Boolean Hidden
        {
            get
            {
                return (Boolean)GetValue(HiddenProperty);
            }
            set
            {
                SetValue(HiddenProperty, value);

            }
        }

        public static readonly DependencyProperty HiddenProperty
            = DependencyProperty.Register("Hidden", typeof(Boolean), typeof(DesiredRegion), new PropertyMetadata(false));

        public Boolean IsEnabled
        {
            get
            {
                return (Boolean)GetValue(IsEnabledProperty);
            }
            set
            {
                SetValue(IsEnabledProperty, value);

            }
        }

        public static readonly DependencyProperty IsEnabledProperty
            = DependencyProperty.Register("IsEnabled", typeof(Boolean), typeof(DesiredRegion), new PropertyMetadata(true));

        /// <summary>
        /// Minimum and Maximum are read through DesiredRegionMinMaxJsonConverter. Their JSON
        /// default is 1, so a value of 1 is left out when written and skipped when read; the
        /// property itself starts at 1, so a bound the JSON does not set is 1.
        /// </summary>
        [DataMember]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DesiredRegionMinMaxJsonConverter))]
        [DefaultValue(1)]
        public int? Minimum
        {
            get
            {
                return (int?)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }

        public static readonly DependencyProperty MinimumProperty
            = DependencyProperty.Register("Minimum", typeof(int?), typeof(DesiredRegion), new PropertyMetadata(1));


        [DataMember]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DesiredRegionMinMaxJsonConverter))]
        [DefaultValue(1)]
        public int? Maximum
        {
            get
            {
                return (int?)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public static readonly DependencyProperty MaximumProperty
            = DependencyProperty.Register("Maximum", typeof(int?), typeof(DesiredRegion), new PropertyMetadata(1));

        [DataMember]
        public Color Color
        {
            get
            {
                return (Color)GetValue(ColorProperty);
            }
            // As in DesiredLabel, only assignments through this setter refresh Background and
            // BorderBrush.
            set
            {
                SetValue(ColorProperty, value);
                CoerceValue(BackgroundProperty);
                CoerceValue(BorderBrushProperty);
            }
        }

        public static readonly DependencyProperty ColorProperty
            = DependencyProperty.Register("Color", typeof(Color), typeof(DesiredRegion), new PropertyMetadata(Colors.Red));

        /// <summary>
        /// Same lightening as DesiredLabel's fill: +50 per channel, capped at 255, opaque and
        /// frozen.
        /// </summary>
        private static Object onCoerceBackground(DependencyObject d, Object baseValue)
        {
            if (!(d is DesiredRegion coercingObject))
            {
                return baseValue;
            }

            Color baseColor = coercingObject.Color;
            byte R = baseColor.R;
            byte G = baseColor.G;
            byte B = baseColor.B;

            SolidColorBrush background = new SolidColorBrush(
                Color.FromArgb(255,
                (byte)Math.Min(255, R + 50),
                (byte)Math.Min(255, G + 50),
                (byte)Math.Min(255, B + 50)
                ));

            if (background.CanFreeze)
            {
                background.Freeze();
            }

            return background;
        }

        public SolidColorBrush Background
        {
            get
            {
                return (SolidColorBrush)GetValue(BackgroundProperty);
            }
        }

        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(SolidColorBrush), typeof(DesiredRegion), new PropertyMetadata(Brushes.Red, null, onCoerceBackground));

        /// <summary>
        /// Same darkening as DesiredLabel's border: -150 per channel, floored at 0, opaque and
        /// frozen.
        /// </summary>
        private static Object onCoerceBorderBrush(DependencyObject d, Object baseValue)
        {
            if (!(d is DesiredRegion coercingObject))
            {
                return baseValue;
            }

            Color baseColor = coercingObject.Color;
            byte R = baseColor.R;
            byte G = baseColor.G;
            byte B = baseColor.B;

            SolidColorBrush borderBrush = new SolidColorBrush(
                Color.FromArgb(255,
                (byte)Math.Max(0, R - 150),
                (byte)Math.Max(0, G - 150),
                (byte)Math.Max(0, B - 150)
                ));

            if (borderBrush.CanFreeze)
            {
                borderBrush.Freeze();
            }

            return borderBrush;
        }

        public SolidColorBrush BorderBrush
        {
            get
            {
                return (SolidColorBrush)GetValue(BorderBrushProperty);
            }
        }

        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(SolidColorBrush), typeof(DesiredRegion), new PropertyMetadata(Brushes.DarkRed, null, onCoerceBorderBrush));
    }

    /// <summary>
    /// Reads, never writes, one entry of a task contract; CanConvert accepts object as well as the
    /// two target types, so a target declared as object still reaches this converter.
    /// </summary>
    internal class ContractJsonConverter : JsonConverter
    {
        private Dictionary<String, Color> Palette { get; set; }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(object) || objectType == typeof(DesiredRegion) || objectType == typeof(DesiredLabel));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {

            // Load the object from the reader into a JObject
            JObject jsonObject = JObject.Load(reader);

            // Scan for the Type property
            String name = jsonObject["Name"].ToObject<String>();
            // Name, Type and Color must be present in every entry: an absent key gives null, and
            // calling ToObject on it throws.
            String type = jsonObject["Type"].ToObject<String>();
            // WPF's ColorConverter accepts names such as Red or hex such as #FF0000 and throws on
            // text it cannot read.
            Color color = (Color)ColorConverter.ConvertFromString(jsonObject["Color"].ToObject<String>());

            if(type == "Label")
            {
                // Enum.Parse matches the text against Key member names, e.g. F1 or A, and throws
                // on a name that isn't one; Values must also be present.
                Key key = (Key)Enum.Parse(typeof(Key), jsonObject["Shortcut"].ToObject<String>());
                ObservableCollection<String> strings = new ObservableCollection<String>(jsonObject["Values"].ToObject<List<String>>());
                // Default is optional: the null-conditional read turns an absent key into null.
                String defaultValue = jsonObject["Default"]?.ToObject<String>();
                // A Default must be one of Values, e.g. Values [yes, no] with Default maybe
                // throws.
                if(defaultValue != null && !strings.Contains(defaultValue))
                {
                    throw new InvalidDataException("Default value not contained in list of possible values for this label.");
                }
                // Object initialiser assignments go through the CLR setters, so setting Color here
                // also derives Background and BorderBrush; ValueIndex and IsLabelled keep their
                // defaults.
                return new DesiredLabel()
                {
                    Name = name,
                    Color = color,
                    Shortcut = key,
                    ValueList = strings,
                    Default = defaultValue
                };
            } else
            {
                // Any Type other than Label becomes a region; ToObject without a serializer uses a
                // default one, so only the attributes on DesiredRegion, such as its Minimum and
                // Maximum converter, shape the result.
                return jsonObject.ToObject<DesiredRegion>(); // Just create an object and let the DataMember attributes do it.
            }

        }

        /// <summary>
        /// CanWrite false makes Json.NET write these types itself, so WriteJson is not reached
        /// through a serializer.
        /// </summary>
        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Reads a region count bound: a JSON integer gives that count, and null or "*" give null,
    /// which means no bound. It reads only and never writes.
    /// </summary>
    internal class DesiredRegionMinMaxJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int?);
        }

        /// <summary>
        /// An Integer token gives that value, e.g. 3 gives 3, and one beyond int range makes
        /// Convert.ToInt32 throw; any other token, such as 2.5, a quoted "3" or any string but *,
        /// falls through to the exception.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    return Convert.ToInt32(reader.Value);
                case JsonToken.Null:
                    return null;
                case JsonToken.String when (string)reader.Value == "*":
                    return null;
            }
            throw new InvalidDataException("A region bound must be a whole number, null or \"*\".");
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
    /*
     * 
     * ROI Deserializer.
     * 
     */

    class ROIJSonConverter : JsonConverter
    {
        private Dictionary<String, Color> Palette { get; set; }

        /// <summary>
        /// The dictionary passed in is stored as is, not copied, and gains a Default entry of red;
        /// Add throws if it already holds a Default key.
        /// </summary>
        public ROIJSonConverter(Dictionary<String, Color> palette)
        {
            if (palette != null)
            {
                this.Palette = palette;
            }
            else
            {
                this.Palette = new Dictionary<String, Color>();
            }
            this.Palette.Add("Default", Colors.Red);
        }

        /// <summary>
        /// Only a target declared as object reaches this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(Object));
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            // Load the object from the reader into a JObject
            JObject jsonObject = JObject.Load(reader);

            // Scan for the Type property
            String type = jsonObject["Type"].ToObject<String>();
            // As in the contract reader, Type and Name must both be present.
            String name = jsonObject["Name"].ToObject<String>();

            if (type == "Label")
            {
                Label result = jsonObject.ToObject<Label>();
                // A saved label with no Value, or an empty one, is rejected, since Label() leaves
                // a missing Value as empty.
                if (result.Value == null || result.Value == "")
                {
                    throw new InvalidDataException("Annotated label has no value");
                }
                return result;
            }

            // Every region type needs a Points array, and each case relies on the count it
            // indexes: Point needs one, Line two, Box three; First throws on an empty list.
            List<Point> points = jsonObject["Points"].ToObject<List<Point>>();

            switch (type)
            {
                case "Point":
                    return new PointROI(points.First(),
                        name);
                case "Line":
                    return new LineROI(points[0],
                        points[1],
                        name);
                // Box takes points[0] and points[2], the opposite upper-left and lower-right
                // corners in the four-corner order BoxROI.Points reports; points[1] and points[3]
                // are not used.
                case "Box":
                    return new BoxROI(points[0],
                        points[2],
                        name);
                // PolyLine and Polygon get the whole list as read.
                case "PolyLine":
                    return new PolyLineROI(points,
                        name);
                case "Polygon":
                    return new PolygonROI(points,
                        name);
            }

                // Matching is exact and case-sensitive, so Circle or box lands here and throws.
                throw new InvalidDataException("Could not create a region of type: " + type);
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

    }

    /*
     * 
     * Serializer
     * 
     */

    class Serializer
    {


    }
}
