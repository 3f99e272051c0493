/*
 * Holds a slide's title, description and thumb text plus an index and an optional inter item, and
 * notifies listeners whenever title, description or thumb is set. Each of those setters stores the
 * value and then calls RaisePropertyChanged with its property name, and subscriptions live in a
 * private delegate field updated without locks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace SchoolSlider.DataModel
{
    [KnownType(typeof(CoursItem))]
    public class Slide : INotifyPropertyChanged
    {
       
        public string _title;
        public string _description;
        public string _thumb;

        [NonSerialized]
        private PropertyChangedEventHandler propertyChanged;

        [OptionalField]
        public InterItem inter;

        /// <summary>
        /// Defaults go through the property setters, so RaisePropertyChanged runs, but no handler
        /// can be subscribed yet, so nothing is notified.
        /// </summary>
        public Slide()
        {
            title = "Слайд";
            description = "Описание";
        }

        public string title
        {
            get { return _title; }
            set
            {
                _title = value;
                RaisePropertyChanged("title");
            }
        }

        public string description
        {
            get { return _description; }
            set
            {
                _description = value;
                RaisePropertyChanged("description");
            }
        }
        

        public string thumb
        {
            get { return _thumb; }
            set
            {
                _thumb = value;
                RaisePropertyChanged("thumb");
            }
        }

        /// <summary>
        /// Unlike the three text properties, setting slideIdx raises no change notification.
        /// </summary>
        public int slideIdx { get; set; }

      
        /// <summary>
        /// Public, so other code can raise a notification under any name; does nothing while no
        /// handler is subscribed.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange publishes the combined list only if the field still holds
                    // the snapshot; if another thread changed it meanwhile, the newer value comes
                    // back and the loop retries with it.
                    handler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, combined, previous);
                }
                while (handler != previous);
            }
            remove
            {
                PropertyChangedEventHandler handler = propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler reduced = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    // Same retry loop as add; removing a handler that was never subscribed leaves
                    // the list as it is and ends after one pass.
                    handler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, reduced, previous);
                }
                while (handler != previous);
            }
        }

    }
}
