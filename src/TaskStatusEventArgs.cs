using System;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// A change of a task's progress, inner status and step, raised with the task as the sender
    /// </summary>
    public class TaskStatusEventArgs : EventArgs
    {
        #region attributes

        private bool progress_used;
        private byte progress;
        private e_process_status status;
        private string description;
        private byte step_difference;

        #endregion attributes
        #region methods

        /// <summary>
        /// A status without progress
        /// </summary>
        public TaskStatusEventArgs(e_process_status status, string description, byte step_difference)
        {
            this.status = status;
            this.description = description;
            this.step_difference = step_difference;
        }

        /// <summary>
        /// A status with progress
        /// </summary>
        public TaskStatusEventArgs(e_process_status status, byte progress)
            : this(status, "", 0)
        {
            this.progress_used = true;
            this.progress = progress;
        }

        #endregion methods
        #region properties

        public bool ProgressUsed { get { return this.progress_used; } }
        public byte Progress { get { return this.progress; } }
        public e_process_status Status { get { return this.status; } }
        public string Description { get { return this.description; } }
        public byte StepDifference { get { return this.step_difference; } }

        #endregion properties
    }
}
