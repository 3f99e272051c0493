/*
 * Holds a course's title, description, thumbnail, slide count and slides, and raises
 * PropertyChanged when title or thumb is set; description, slidesCount and slides change without
 * notification.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace SchoolSlider.DataModel
{
    [Serializable]
    [KnownType(typeof(Slide))]
    [KnownType(typeof(CoursItem))]
    public class CoursItem : INotifyPropertyChanged
    {
        public string _title;
        public string _thumb;

        /// <summary>
        /// owner and the PropertyChanged handlers are excluded from binary serialization, so both
        /// must be attached again after deserializing.
        /// </summary>
        [NonSerialized]
        public CoursItem owner;

        public CoursItem()
        {
            // Going through the title property raises PropertyChanged, but no handler can be
            // subscribed yet during construction.
            this.title = "Новый курс";
            this.slidesCount = 0;
            this.slides = new ObservableCollection<Object>();
        }

        public string title
        {
            set
            {
                this._title = value;
                RaisePropertyChanged("title");
            }
            get
            {
                return this._title;
            }
        }

        public string description
        {
            set;
            get;
        }

        public string thumb
        {
            set
            {
                this._thumb = value;
                RaisePropertyChanged("thumb");
            }
            get
            {
                return this._thumb;
            }
        }


        /// <summary>
        /// slidesCount is kept separately from slides.Count; nothing here updates one when the
        /// other changes.
        /// </summary>
        public int slidesCount
        {
            set;
            get;
        }

        public ObservableCollection<Object> slides
        {
            set;
            get;
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {

            // With no subscribers, raising the event does nothing.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
