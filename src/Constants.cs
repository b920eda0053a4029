/*
 * Gathers compile-time names used elsewhere in the program: two debug-level aliases on the
 * GuiManager.DebugLevel scale, the numeric parameter ids of the database and the index of each
 * parameter page. Nothing here holds state or runs code. Every member is a const or an enum value,
 * so callers receive the number itself at compile time, and any change needs those callers
 * rebuilt.
 */
namespace PRG007_V3
{
    /// <summary>
    /// Debug level names (scale of GuiManager.DebugLevel, Config.db row 4).
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Both debug aliases are constants of the enum type itself, so they compare directly with
        /// a stored GuiManager.DebugLevel without casts.
        /// </summary>
        public const GuiManager.DebugLevel DEBUG_MODE_INTERMEDIATE_COMUNICATION = GuiManager.DebugLevel.DEBUG_LVL_2;    // manual bus messages sent
    }

    /// <summary>
    /// The nested static classes only build the qualified path
    /// PartGlobVariableManagment.DebugLvl.MEDIUM_DEBUG_LEVEL; they hold nothing besides that
    /// constant.
    /// </summary>
    internal static class PartGlobVariableManagment
    {
        /// <summary>
        /// Log detail levels (scale of GuiManager.DebugLevel).
        /// </summary>
        internal static class DebugLvl
        {
            public const GuiManager.DebugLevel MEDIUM_DEBUG_LEVEL = GuiManager.DebugLevel.DEBUG_LVL_1;    // detailed log text
        }
    }

    /// <summary>
    /// Parameter ids of the database (Parameter_Id), as used by the DEFCOM device.
    /// </summary>
    internal static class ParameterConfiguration
    {
        /// <summary>
        /// Every constant name ends with its own value, so a name and a number that disagree show
        /// up on reading; ids between them with no entry here, such as 285, 307, 308 and 311, have
        /// no name in this list.
        /// </summary>
        internal static class Parameters
        {
            public const int P_LOG_INDEX_121                     = 121;
            public const int P_KEY_ACQUISITION_COUNTER_276       = 276;
            public const int P_WAKING_UP_CAUSE_277               = 277;
            public const int P_RESET_FLAGS_278                   = 278;
            public const int P_DOOR_CONFIGURATIONS_279           = 279;
            public const int P_BONNET_CONFIGURATION_280          = 280;
            public const int P_TRUNK_CONFIGURATION_281           = 281;
            public const int P_ACTIVATION_OPTIONS_282            = 282;
            public const int P_KEY_ACTIVATION_OPTIONS_283        = 283;
            public const int P_EEPROM_VERSION_284                = 284;
            public const int P_FUNCTION1_ACTIVATION_OPTIONS_286  = 286;
            public const int P_FUNCTION1_CAN_ID_MAST_REQ_287     = 287;
            public const int P_FUNCTION2_ACTIVATION_OPTIONS_288  = 288;
            public const int P_FUNCTION2_CAN_ID_MAST_REQ_289     = 289;
            public const int P_FUNCTION3_ACTIVATION_OPTIONS_290  = 290;
            public const int P_FUNCTION3_CAN_ID_MAST_REQ_291     = 291;
            public const int P_FUNCTION4_ACTIVATION_OPTIONS_292  = 292;
            public const int P_FUNCTION4_CAN_ID_MAST_REQ_293     = 293;
            public const int P_FUNCTION5_ACTIVATION_OPTIONS_294  = 294;
            public const int P_FUNCTION5_CAN_ID_MAST_REQ_295     = 295;
            public const int P_BAT_NOMINAL_VOL_296               = 296;
            public const int P_BAT_MIN_VOL_297                   = 297;
            public const int P_CLIENT_CODE_298                   = 298;
            public const int P_DEFCOM_TYPE_299                   = 299;
            public const int P_CLIENT_NAME_300                   = 300;
            public const int P_APP_PASSKEY_301                   = 301;
            public const int P_SLEEPING_TIME_302                 = 302;
            public const int P_WARNING_TIME_303                  = 303;
            public const int P_WARNING_TYPE_304                  = 304;
            public const int P_VALET_MODE_ACTIVATION_OPTIONS_305 = 305;
            public const int P_SECT_PAIR_MODE_306                = 306;
            public const int P_AUX_INSTALLED_309                 = 309;
            public const int P_EXT_1_PINCODE_310                 = 310;
            public const int P_EXT_2_PINCODE_312                 = 312;
            public const int P_EXT_3_PINCODE_313                 = 313;
            public const int P_EXT_4_PINCODE_314                 = 314;
            public const int P_EXT_5_PINCODE_315                 = 315;
        }
    }

    /// <summary>
    /// Index of the parameter pages in the page list (HPA EVO builds them in this order).
    /// </summary>
    internal enum ParameterPageType
    {
        /// <summary>
        /// Values are set explicitly from 0 upward, so each one serves directly as a zero-based
        /// position; reordering or renumbering them changes which page each name reaches.
        /// </summary>
        PAR_PG_GENERAL = 0,
        PAR_PG_SPECIAL = 1,
        PAR_PG_LOG = 2
    }
}
