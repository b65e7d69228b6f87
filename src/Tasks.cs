/*
 * Holds the manager's tasks in a dictionary keyed by unsigned numbers. Keys come from a counter
 * that skips any key already handed out. A one-shot timer is armed again after each check and
 * disposes tasks whose finished time or age passes the configured limits. Dispose stops the timer
 * from being rearmed and disposes every task. MessageStatus puts together a count and a status
 * line for each task.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using C1.C1Zip;

namespace PRIDALIN.JalviRel
{
    [Serializable]
    public class Tasks : Dictionary<uint, Task>
    {
        [NonSerialized]
        private Log log;

        /// <summary>
        /// Records every key given out by CreateKey, and only CreateKey adds to it.
        /// </summary>
        private List<uint> used_keys = new List<uint>();
        private uint next_key = 0;
        private uint GenerateKey()
        {
            uint i = next_key;
            next_key++;

            return i;
        }

        public uint CreateKey()
        {
            uint result;
            // The loop keeps drawing numbers until one is not in used_keys. For example, with
            // next_key at 5 and keys 0 to 4 used, it returns 5 on the first try. Repeats can
            // happen only after the counter wraps past uint.MaxValue to 0 in an unchecked context.
            while (used_keys.Contains(result = this.GenerateKey()))
            {
            }

            used_keys.Add(result);
            return result;
        }

        private bool disposing = false;
        private ConfigManager manager = null;
        [NonSerialized]
        private Timer timer = null;

        /// <summary>
        /// Класс,содержащий задания
        /// </summary>
        public Tasks(ConfigManager manager, Log _log)
        {
            this.manager = manager;
            this.log = _log;
            // Change with a period of -1 makes the timer fire once after task_check_period;
            // TimerCheck arms it again, so two checks never overlap.
            timer = new Timer(TimerCheck);
            timer.Change(Constants.task_check_period, -1);
        }

        private void TimerCheck(object parameters)
        {
            //выходим, если происходит очистка параметра
            if (disposing) return;

            // The loop walks a snapshot of the values, so tasks that leave the dictionary while
            // being disposed do not break the enumeration.
            foreach (Task task in new List<Task>(this.Values))
            {
                if (task.TimeSpanFinished > Constants.task_timeout_finished)
                    task.Dispose();
                // The two limits are checked one after the other, so a task past both gets Dispose
                // called twice.
                if (task.TimeSpanCreated > Constants.task_timeout)
                    task.Dispose();
            }

            // The timer is rearmed only after a full pass; the early return during disposal is
            // what stops the cycle.
            timer.Change(Constants.task_check_period, -1);
        }

        /// <summary>
        /// Очищает параметры этого класса
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeat calls do nothing and also tells TimerCheck to stop.
            if (!disposing)
            {
                disposing = true;
                foreach (Task task in new List<Task>(this.Values))
                {
                    // An exception from one task is swallowed so that the remaining tasks are
                    // still disposed.
                    try
                    {
                        task.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
        #region methods
        /// <summary>
        /// Создает новое задание
        /// </summary>
        /// <param name="card">Карта</param>
        /// <param name="command">Команда</param>
        /// <param name="parameters">Параметры</param>
        /// <param name="texts">Тексты сообщений</param>
        /// <returns></returns>
        public Task Add(e_cards card, e_commands command, string[] parameters, LangItems texts)
        {
            Task result = new Task(this, card, command, parameters, texts, this.log);
            // The key comes from the new task; if that key is already present, Dictionary.Add
            // throws and the task is not stored.
            this.Add(result.Key, result);
            return result;
        }
        /// <summary>
        /// Создает новое задание
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Task Add(Request request, LangItems texts)
        {
            Task task = new Task(this, request, texts, this.log);
            this.Add(task.Key, task);
            return task;
        }
        #endregion methods

        /// <summary>
        /// devices
        /// </summary>
        public Devices Devices
        {
            get
            {
                // This reads through to the owning manager's device set, so it needs a non-null
                // manager.
                return this.manager.Devices;
            }
        }
        /// <summary>
        /// MessageStatus
        /// </summary>
        public string MessageStatus
        {
            get
            {
                // With two tasks, the result is "count=2" followed by MessageStatusDvl(0) and
                // MessageStatusDvl(1), in the dictionary's enumeration order.
                string result = "count=" + this.Count;
                int i = 0;
                foreach (KeyValuePair<uint, Task> kvp in this)
                {
                    result += kvp.Value.MessageStatusDvl(i);
                    i++;
                }
                return result;
            }
        }


    }
}
