/*
 * Answers client requests about configuration tasks and tracks its own running state. The
 * constructor builds the device set, the task collection and a TCP link on every local address,
 * but nothing listens until Start is called. GetResponse takes one request at a time under a lock,
 * parses it into a Request and dispatches on its command. Long-running commands become tasks in
 * the shared Tasks collection, and their keys are returned so later LIST, STATUS and REMOVE
 * requests can find them. Each change of the private status raises StatusChanged, so Start and
 * Stop each report two transitions.
 */
using System;
using System.Net;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Менеджер конфигурации
    /// </summary>
    public class ConfigManager
    {
        #region delegates
        /// <summary>
        /// Raised on every assignment to the private status, including when the value does not
        /// change.
        /// </summary>
        public delegate void OnStatusChanged(object sender, e_manager_status status);
        public event OnStatusChanged StatusChanged;
        /// <summary>
        /// Raised only by an EVENT request, carrying that request's EventMessage.
        /// </summary>
        public delegate void OnClientMessage(object sender, string message);
        public event OnClientMessage ClientMessage;
        /// <summary>
        /// Raised only by a WINDOW_CLOSE request; the handler gets no arguments.
        /// </summary>
        public delegate void OnWindowClosed();
        public event OnWindowClosed WindowClosed;
        #endregion delegates
        #region attributes

        /// <summary>
        /// Класс для взаимодействия с клиентом
        /// </summary>
        ushort local_port = Constants.config_manager_port;
        /// <summary>
        /// IPAddress.Any binds the link to all local interfaces on local_port.
        /// </summary>
        IPAddress local_address = IPAddress.Any;
        CommTCP comm = null;
        /// <summary>
        /// Устройства
        /// </summary>
        Devices devices = null;
        /// <summary>
        /// Тексты комментариев
        /// </summary>
        LangItems texts = null;
        /// <summary>
        /// Задания менеджера
        /// </summary>
        Tasks tasks = null;
        Log log;
        /// <summary>
        /// Состояние объекта
        /// </summary>
        e_manager_status _status = e_manager_status.Stop;
        /// <summary>
        /// Guards GetResponse so that two client requests are never processed at the same time.
        /// </summary>
        object lock_response = new object();
        #endregion attributes
        #region methods
        /// <summary>
        /// Tasks starts its expiry timer as soon as it is built here, but the TCP link stays idle
        /// until Start subscribes comm_Data and starts it.
        /// </summary>
        public ConfigManager(LangItems li_texts, Log _log)
        {
            log = _log;
            texts = li_texts;
            devices = new Devices();
            tasks = new Tasks(this, log);
            comm = new CommTCP(this, local_address, local_port);
        }

        /// <summary>
        /// Tasks added after this call are created with the new texts, and so are the STATUS and
        /// REMOVE error messages.
        /// </summary>
        public void SetTexts(LangItems li_texts)
        {
            if (this.texts != null)
                this.texts = null;

            this.texts = li_texts;
        }

        //временный обработчик получения сообщений
        void comm_Data(object sender, string request)
        {
            // Answers the link by echoing the request with a fixed prefix; this path does not go
            // through GetResponse or ProcessRequest.
            comm.Response = "recieved: " + request;
        }
        /// <summary>
        /// Тексты
        /// </summary>
        public LangItems Texts
        {
            get
            {
                return this.texts;
            }
        }
        /// <summary>
        /// Набор устройств
        /// </summary>
        public Devices Devices
        {
            get
            {
                return this.devices;
            }
        }
        /// <summary>
        /// Статус менеджера конфигурации
        /// </summary>
        public e_manager_status Status
        {
            get
            {
                return this.status;
            }
        }
        /// <summary>
        /// The setter stores the value first and then notifies, so a StatusChanged handler that
        /// reads Status sees the new value.
        /// </summary>
        private e_manager_status status
        {
            get
            {
                return _status;
            }
            set
            {
                this._status = value;
                // The null check covers the case where no handler is attached; invoking an event
                // with no subscribers would throw.
                if (StatusChanged != null)
                    StatusChanged(this, status);
            }
        }
        /// <summary>
        /// Обрабатывает запрос клиента и возвращает ответ
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <returns>Ответ</returns>
        public string GetResponse(string request)
        {
            // The lock is held for the whole of ProcessRequest, including the 100 ms pause after
            // starting a task and a synchronous AVTODELETE export, so other callers wait that
            // long.
            lock (lock_response)
                return this.ProcessRequest(request);
        }
        #region private_methods
        /// <summary>
        /// Обработчик запроса клиента
        /// </summary>
        /// <param name="message">строка-запрос</param>
        /// <returns>Ответ</returns>
        private string ProcessRequest(string message)
        {
            // This default Response is what gets returned when parsing or handling throws, or when
            // the command matches no case below.
            Response response = new Response();
            try
            {
                Task task = null;
                // A malformed message can make this constructor throw; the catch below logs it and
                // the default response is sent.
                Request request = new Request(message);
                switch (request.Command)
                {
                    #region задания
                    case e_commands.ICD_FILE_EXPORT_ALL:
                    case e_commands.ICD_FILE_IMPORT_ALL:
                    case e_commands.ICD_FILE_VERIFY_ALL:
                    case e_commands.CHECK_PRIDALIN_STATION_MODE:
                    case e_commands.SET_PRIDALIN_STATION_MODE_TESTING:
                    case e_commands.SET_PRIDALIN_STATION_MODE_NOT_TESTING:
                    case e_commands.RTE_FILTER_INPUT_SET_FOR_CLASS_A:
                    case e_commands.RTE_FILTER_INPUT_SET_FOR_CLASS_B:
                    case e_commands.RTE_FILTER_INPUT_RESET:
                    case e_commands.PRM_SCAN:

                    case e_commands.SYNC_CLEAR_CARD:

                    case e_commands.DCS_INIT_DEVICE_STATE:
                    case e_commands.DCS_INIT_DEVICE_CONFIG:
                    case e_commands.DCS_INIT_CHANNEL_STATE:
                    case e_commands.DCS_INIT_CHANNEL_CONFIG:
                    case e_commands.DCS_INIT_SELFTEST_ENABLE:
                    case e_commands.DCS_INIT_SELFTEST_DISABLE:
                    case e_commands.DCS_INIT_FPGA_APPLICATION_START:
                    case e_commands.DCS_INIT_FPGA_APPLICATION_DOWNLOAD:

                    case e_commands.DBG_PRM_INFO:
                    case e_commands.DBG_PRM_ADD:
                    case e_commands.DBG_PRM_DEL:
                    case e_commands.DBG_PRM_CLEAN:

                    case e_commands.Convert:
                    case e_commands.Upload:
                    case e_commands.Upload_if_alive:
                    case e_commands.Download_all:
                    case e_commands.Download_settings:
                    case e_commands.Download_firmware:
                    case e_commands.Copy:
                    case e_commands.Copy_SBS:
                    case e_commands.Export:
                    case e_commands.Compare:
                    case e_commands.Import:
                    case e_commands.DetectDevices:
                    case e_commands.SetAddress:
                    case e_commands.SetAddress_no_mac:
                    case e_commands.MultiCommand:
                    case e_commands.ProcessApp:
                    case e_commands.ConvertSclToIcd:
                    case e_commands.ExtractZip:
                    case e_commands.CompressToZip:
                    case e_commands.GetIedName:
                    case e_commands.Test:
                    case e_commands.SetServices:
                    case e_commands.SetTransport:
                        // The task is registered under its key before it starts, so a STATUS
                        // request that arrives right after the reply can already find it.
                        task = tasks.Add(request, texts);
                        // The reply carries only the new task key; the client polls with STATUS or
                        // LIST to follow progress.
                        response = new Response(task.Key);
                        task.Start();
                        // This delays the reply by 100 ms after each task start, while the
                        // response lock is still held.
                        System.Threading.Thread.Sleep(100);
                        break;
                    #endregion задания
                    #region свойства
                    /// <summary>
                    /// Статус заданий
                    /// </summary>
                    case e_commands.LIST:
                        // Reports every task at once, using the count-and-list text built by
                        // Tasks.MessageStatus.
                        response = new Response(request.Command, tasks.MessageStatus);
                        break;
                    /// <summary>
                    /// Статус выбранного задания
                    /// </summary>
                    case e_commands.STATUS:
                        // For an unknown key, the reply wraps the key between texts 521 and 522
                        // instead of a status.
                        if (tasks.ContainsKey(request.Key))
                            response = new Response(request.Command, tasks[request.Key].MessageStatus);
                        else
                            response = new Response(this.Texts[521].Value + " " + request.Key + " " + this.Texts[522].Value);
                        break;
                    /// <summary>
                    /// Удаление задания
                    /// </summary>
                    case e_commands.REMOVE:
                        if (tasks.ContainsKey(request.Key))
                        {
                            // Removal is left to the task itself; the reply echoes the key only
                            // after that call returns.
                            tasks[request.Key].Remove();
                            response = new Response(request.Key);
                        }
                        else
                        {
                            response = new Response(this.Texts[521].Value + " " + request.Key + " " + this.Texts[522].Value);
                        }
                        break;
#endregion
                    #region события 
                    /// <summary>
                    /// Событие
                    /// </summary>
                    case e_commands.EVENT:
                        // Client events are passed straight to subscribers, and no task is created
                        // for them.
                        if (ClientMessage != null)
                            ClientMessage(this, request.EventMessage);
                        response = new Response(request.Key);
                        break;
                    case e_commands.AVTODELETE:
                        // This task is built without a collection and is never added to tasks, so
                        // LIST and STATUS cannot see it. The export runs synchronously on the
                        // caller's thread, inside the response lock.
                        task = new Task(null, request, texts, log);
                        task.task_export_icd();
                        response = new Response(request.Key);
                        break;
                    #endregion события
                    /// <summary>
                    /// Закрытие окна менеджера конфигурации
                    /// </summary>
                    case e_commands.WINDOW_CLOSE:
                        // The client asks the host window to close; this class only relays the
                        // request and replies with the key.
                        if (this.WindowClosed != null)
                            this.WindowClosed();
                        response = new Response(request.Key);
                        break;
                        
                }

            }
            catch (Exception e)
            {
                // The error is logged under the name ProcessRequest and not rethrown, so the
                // client still gets the default response.
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.Error);
            }
            return response.Message;
        }
        #endregion private_methods
        #endregion methods
        /// <summary>
        /// Старт менеджера конфигурации
        /// </summary>
        public void Start()
        {
            // Prepare and then Start are both raised, so subscribers can see the link being
            // started.
            this.status = e_manager_status.Prepare;
            if (this.comm != null)
            {
                // The handler is attached before the link starts, so no incoming data arrives
                // without a handler.
                this.comm.Data += comm_Data;
                this.comm.Start();
            }
            this.status = e_manager_status.Start;
        }
        /// <summary>
        /// Стоп менеджера конфигурации
        /// </summary>
        public void Stop()
        {
            // Off is reported before teardown and Stop after it, which brackets the shutdown for
            // subscribers.
            this.status = e_manager_status.Off;
            if (this.comm != null)
            {
                this.comm.Data -= comm_Data;
                this.comm.Stop();
                // With comm set to null, a later Start skips the link entirely and only changes
                // the status.
                this.comm = null;
            }
            if (this.tasks != null)
            {
                // After this, task-related requests hit the null tasks field, and the resulting
                // exception ends in the catch inside ProcessRequest.
                this.tasks.Dispose();
                this.tasks = null;
            }
            this.status = e_manager_status.Stop;
        }

    }
}
