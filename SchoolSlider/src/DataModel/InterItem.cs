/*
 * Groups questions with answers in observable collections, so bound views see additions and
 * removals; both are created empty, so callers can add items without null checks.
 */
using System.Collections.ObjectModel;

namespace SchoolSlider.DataModel
{
    public class InterItem
    {
        public ObservableCollection<InterQuestion> questions { get; set; }
        public ObservableCollection<InterAnswer> answers { get; set; }


        public InterItem()
        {
            questions = new ObservableCollection<InterQuestion>();
            answers = new ObservableCollection<InterAnswer>();
        }
    }
}
