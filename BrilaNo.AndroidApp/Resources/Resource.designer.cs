// Resource ids of the files under Resources/ (layouts, menus, drawable, xml),
// numbered as the Android resource compiler numbers them (0x7fTTnnnn: package, type, entry).
// Keep in step with those files: the code uses these ids as switch case labels, so they are consts.

namespace BrilaNo.AndroidApp
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int reading_table_border = 0x7f020000;

            private Drawable()
            {
            }
        }

        public partial class Layout
        {
            public const int content = 0x7f030000;
            public const int dialog_create_graph = 0x7f030001;
            public const int dialog_export_session = 0x7f030002;
            public const int dialog_logging_options_editor = 0x7f030003;
            public const int dialog_save_preset = 0x7f030004;
            public const int drawer_fragment = 0x7f030005;
            public const int drawer_list_item = 0x7f030006;
            public const int fragment_graph = 0x7f030007;
            public const int FragmentNumericValueEditor = 0x7f030008;
            public const int FragmentScaleEditor = 0x7f030009;
            public const int FragmentUnitSelectionEditor = 0x7f03000a;
            public const int Help = 0x7f03000b;
            public const int list_item_graph_data = 0x7f03000c;
            public const int listentry = 0x7f03000d;
            public const int listheader = 0x7f03000e;
            public const int ListItemMeasurement = 0x7f03000f;
            public const int ListItemMeasurementBar = 0x7f030010;
            public const int ListItemMeasurementLarge = 0x7f030011;
            public const int listview = 0x7f030012;
            public const int MeasurementList = 0x7f030013;
            public const int sensor = 0x7f030014;

            private Layout()
            {
            }
        }

        public partial class Xml
        {
            public const int usb_filter = 0x7f040000;

            private Xml()
            {
            }
        }

        public partial class Menu
        {
            public const int DeviceList = 0x7f050000;
            public const int drawer_context = 0x7f050001;
            public const int sensor_actions = 0x7f050002;
            public const int sessionlist = 0x7f050003;

            private Menu()
            {
            }
        }

        public partial class Id
        {
            public const int about = 0x7f060000;
            public const int addNewConnection = 0x7f060001;
            public const int content_frame = 0x7f060002;
            public const int createGraphName = 0x7f060003;
            public const int createGraphReading = 0x7f060004;
            public const int drawer_frame = 0x7f060005;
            public const int drawer_item_text = 0x7f060006;
            public const int drawer_list = 0x7f060007;
            public const int drawerLeftContent = 0x7f060008;
            public const int drawerRightContent = 0x7f060009;
            public const int export_name = 0x7f06000a;
            public const int fragment_messurement_editor_unit_spinner = 0x7f06000b;
            public const int fragment_numericvalueeditor_unitSpinner = 0x7f06000c;
            public const int fragment_numericvalueeditor_valueEdit = 0x7f06000d;
            public const int fragment_scale_editor_max = 0x7f06000e;
            public const int fragment_scale_editor_min = 0x7f06000f;
            public const int fragment_scale_editor_scale_type_spinner = 0x7f060010;
            public const int fragment_unit_sel_checkbox = 0x7f060011;
            public const int fragment_unit_sel_spinner = 0x7f060012;
            public const int graph_view = 0x7f060013;
            public const int help = 0x7f060014;
            public const int is_default_preset = 0x7f060015;
            public const int listEntry_NameTextBox = 0x7f060016;
            public const int listEntry_Progress = 0x7f060017;
            public const int loggingConditionCheckbox = 0x7f060018;
            public const int loggingConditionComparison = 0x7f060019;
            public const int loggingConditionReading = 0x7f06001a;
            public const int loggingConditionValue = 0x7f06001b;
            public const int loggingConditionValueUnit = 0x7f06001c;
            public const int loggingIntervalCheckbox = 0x7f06001d;
            public const int loggingIntervalValue = 0x7f06001e;
            public const int loggingIntervalValueUnit = 0x7f06001f;
            public const int lstReadings = 0x7f060020;
            public const int marker_list = 0x7f060021;
            public const int marker_list_container = 0x7f060022;
            public const int maxTextView = 0x7f060023;
            public const int menu_delete = 0x7f060024;
            public const int menu_info = 0x7f060025;
            public const int menu_load_preset = 0x7f060026;
            public const int menu_pause_updates = 0x7f060027;
            public const int menu_resume_updates = 0x7f060028;
            public const int menu_sessionlist_importsession = 0x7f060029;
            public const int menu_share_reading = 0x7f06002a;
            public const int menu_start_logging = 0x7f06002b;
            public const int menu_stop_logging = 0x7f06002c;
            public const int minTextView = 0x7f06002d;
            public const int networkscan = 0x7f06002e;
            public const int preset_name = 0x7f06002f;
            public const int readingName = 0x7f060030;
            public const int readingValueView = 0x7f060031;
            public const int sensor_drawer_layout = 0x7f060032;
            public const int sessionlist = 0x7f060033;
            public const int signalStrengthBarMeterView = 0x7f060034;
            public const int text = 0x7f060035;
            public const int webView = 0x7f060036;

            private Id()
            {
            }
        }
    }
}
