/*
 * Holds the state passed into IPlugin.Execute: a current depth, the parent reference data and a
 * growing list of RecordedAction entries, each tagged with title, reference data, depth and
 * iteration.
 */
using System;
using System.Collections.Generic;

namespace PluginContract
{
    public class ExecuteLog
    {
        public ExecuteLog()
        {
            // The list starts empty so callers can append without a null check.
            RecordedActions = new List<RecordedAction>();
        }

        public int CurrentDepth
        {
            get;
            set;
        }

        public List<RecordedAction> RecordedActions
        {
            get;
            set;
        }

        /// <summary>
        /// Can be null, since the constructor sets only RecordedActions.
        /// </summary>
        public ReferenceData ParentReferenceData
        {
            get;
            set;
        }
    }

    public class RecordedAction : IComparable<RecordedAction>
    {
        public string Title
        {
            get;set;
        }

        public ReferenceData RefData
        {
            get;
            set;
        }

        public int Depth
        {
            get;
            set;
        }

        public int Iteration
        {
            get;
            set;
        }

        public int CompareTo(RecordedAction other)
        {
            if (this != other)
            {
                return -1;
            }

            return 0;
        }
    }
}
