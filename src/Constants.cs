/*
 * Program-wide settings kept as public static fields rather than constants, so any part of the
 * program can reassign them at run time and every later reader sees the change. They hold UDP port
 * numbers, waits in milliseconds or as TimeSpan, relative folder paths, and the base names and
 * extensions of firmware, settings and ICD files.
 */
using System;

namespace PRIDALIN.JalviRel
{
    public static class Constants
    {
        #region Constants

        public static byte[] xload_bootkeys = new byte[18];

        /// <summary>
        /// Task.dev_response.IsNbootTK400 compares only the first 11 characters of this text with
        /// the start of a received datagram.
        /// </summary>
        public static string message_nboot_TK400 = "#43_CSO_P143";
        public static byte[] nboot_bootkeys = new byte[18];

        /// <summary>
        /// Task sends its broadcast requests to this port, and the IP sockets that listen for
        /// device replies are bound to it as well.
        /// </summary>
        public static ushort nboot_remote_port = 12000;
        public static byte[] nboot_key = new byte[8];
        public static byte[] nboot_key_0 = new byte[18];

        public static int ping_delay = 10000;

        public static int recv_timeout = 200;
        public static int recv_timeout_scl = 5000;

        public static int network_chracter = 3000;

        public static int upload_wait_flash = 10000;
        public static int download_wait_reply = 30000;

        public static int send_wait_reply = 0;

        public static int log_wait_aviable_socket = 2000;
        public static int log_address_ping_wait = 5000;

        public static bool log_to_file_enabled = false;

        public static ushort config_manager_port = 7000;
        public static TimeSpan task_timeout = TimeSpan.FromHours(1);
        public static TimeSpan task_timeout_finished = TimeSpan.FromMinutes(10);
        public static int task_check_period = 1000;

        public static string path_tmp = "tmp/";
        public static string path_firmwares = "../data/firmwares/";
        public static string path_programs = "";
        public static string path_settings = "../data/settings/";
        public static string path_settings_src = "../data/finalized_settings/";
        public static string path_settings_xml = "xml/";
        public static string path_settings_icd = "icd/";
        public static string path_settings_zip = "zip/";
        public static string path_wueb_backup = "../backup/";

        public static string path_aeh = "http://203.0.113.29/aeh/";

        /// <summary>
        /// Task.GetFileName joins a base name, a four-digit counter and an extension, e.g.
        /// settings0003.xml under path_settings.
        /// </summary>
        public static string file_name_firmware = "firmware";
        public static string file_name_settings = "settings";
        public static string file_ext_firmware = ".fw";
        public static string file_ext_settings = ".xml";
        public static string file_ext_icd = ".icd";
        public static string file_ext_settings_ini = ".ini";
        public static string file_name_cp_firmware = "firmware";
        public static string file_name_cp_settings = "settings";
        public static string file_ext_cp_firmware = ".fw";
        public static string file_ext_cp_settings = ".xml";

        /// <summary>
        /// Task puts this in front of relative file names before opening them; left empty, those
        /// names resolve against the working directory.
        /// </summary>
        public static string path_debug_correction = "";        

        #endregion
    }
}
