namespace PRIDALIN.JalviRel
{
    #region Enums

    /// <summary>
    /// Commands of a client request
    /// </summary>
    public enum e_commands
    {
        NONE,
        LIST, STATUS, REMOVE, EVENT, AVTODELETE, WINDOW_CLOSE,
        Convert, Upload, Upload_if_alive, Download_all, Download_settings, Download_firmware,
        Copy, Copy_SBS, Export, Compare, Import, DetectDevices, SetAddress, SetAddress_no_mac,
        MultiCommand, ProcessApp, ConvertSclToIcd, ExtractZip, CompressToZip, GetIedName, Test,
        SetServices, SetTransport, ExportIcdFromIcdXml,
        ICD_FILE_EXPORT_ALL, ICD_FILE_IMPORT_ALL, ICD_FILE_VERIFY_ALL,
        CHECK_PRIDALIN_STATION_MODE, SET_PRIDALIN_STATION_MODE_TESTING, SET_PRIDALIN_STATION_MODE_NOT_TESTING,
        RTE_FILTER_INPUT_SET_FOR_CLASS_A, RTE_FILTER_INPUT_SET_FOR_CLASS_B, RTE_FILTER_INPUT_RESET,
        PRM_SCAN, SYNC_CLEAR_CARD,
        DCS_INIT_DEVICE_STATE, DCS_INIT_DEVICE_CONFIG, DCS_INIT_CHANNEL_STATE, DCS_INIT_CHANNEL_CONFIG,
        DCS_INIT_SELFTEST_ENABLE, DCS_INIT_SELFTEST_DISABLE,
        DCS_INIT_FPGA_APPLICATION_START, DCS_INIT_FPGA_APPLICATION_DOWNLOAD,
        DBG_PRM_INFO, DBG_PRM_ADD, DBG_PRM_DEL, DBG_PRM_CLEAN
    }

    /// <summary>
    /// Controller cards
    /// </summary>
    public enum e_cards
    {
        _NONE, Undefined, TK400, TK401L, TK460, TK601L, TK602L, TK860, TK885, TK8851
    }

    /// <summary>
    /// Protocols of a card
    /// </summary>
    public enum e_protocols
    {
        NONE, Undefined, CSO, DNP, EC101, EC103, EC104, iec101, iec104, modbus, roundrobin
    }

    /// <summary>
    /// Lines a card is reached over
    /// </summary>
    public enum e_comm_lines
    {
        Ethernet, Serial
    }

    /// <summary>
    /// Transmission types; Undefined and UNKNOWN name one value, the one a device starts with
    /// </summary>
    public enum e_transmission_types
    {
        NONE, Undefined, UNKNOWN = Undefined, Duplex, Half_Duplex, Binary, UART
    }

    /// <summary>
    /// Card types
    /// </summary>
    public enum e_card_types
    {
        NONE
    }

    /// <summary>
    /// Export and import modes
    /// </summary>
    public enum e_export_modes
    {
        ExcelSettings, ExcelDevices
    }

    /// <summary>
    /// Interface bonding; ETHBONDING 0 is "no bonding", which NONE also names
    /// </summary>
    public enum e_adress_bonding
    {
        Unavailable = 0, NONE = Unavailable, _0 = 1, KERNEL = 2, UNKNOWN = 3
    }

    /// <summary>
    /// Transport protocols; the names are the URL schemes
    /// </summary>
    public enum e_transport_protocols
    {
        NONE, http, https
    }

    /// <summary>
    /// Task states
    /// </summary>
    public enum e_task_status
    {
        NONE, Ready, Process, Busy, Finished
    }

    /// <summary>
    /// Task results
    /// </summary>
    public enum e_results
    {
        NONE, Ready, Error
    }

    /// <summary>
    /// Inner states of a task
    /// </summary>
    public enum e_process_status
    {
        NONE, Uploading, Downloading, Preparing, Completed, Interrupted, Detecting, WaitingNboot,
        WaitingReply, ErrorRetries, ErrorExecuted, ErrorWaiting
    }

    /// <summary>
    /// Configuration manager states
    /// </summary>
    public enum e_manager_status
    {
        Stop, Prepare, Start, Off
    }

    /// <summary>
    /// Parts of a card's data
    /// </summary>
    public enum e_data_type
    {
        NONE, Firmware, Settings, Icd
    }

    /// <summary>
    /// Modes of XMLToExcelExportImport
    /// </summary>
    public enum e_xml_to_excel_modes
    {
        export, import_xml, import_excel
    }

    #endregion
}
