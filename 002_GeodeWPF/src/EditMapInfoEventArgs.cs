/*
 * Event argument types that carry a confirmation prompt or a map container from the code raising
 * an event to its handler. Each has a nullable Result that the handler sets to pass its answer
 * back to the caller.
 */
using GeodeWPF.Model;
using System;

namespace GeodeWPF
{
    public class ConfirmActionEventArgs : EventArgs
    {
        public ConfirmActionEventArgs(string title, string description)
        {
            this.Title = title;
            this.Description = description;
        }

        public string Title { get; protected set; }

        public string Description { get; protected set; }

        public bool? Result { get; set; }
    }

    public class EditMapSourceEventArgs : EventArgs
    {
        public EditMapSourceEventArgs()
        {
            Map = null;
        }

        public EditMapSourceEventArgs(PersistentMapContainer m)
        {
            Map = m;
        }

        public PersistentMapContainer Map { get; set; }

        public bool? Result { get; set; }
    }
}
