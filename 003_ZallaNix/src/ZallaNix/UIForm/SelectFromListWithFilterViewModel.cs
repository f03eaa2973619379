/*
 * View model for the filtered pick list. It holds the full list, the filter text and the active
 * item, and stores the active item in the shared SelectFromListModel for the caller to read.
 * FilteredList is recomputed on every read, so changes to FilterText or TheList raise its
 * notification to make the view fetch it again.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class SelectFromListWithFilterViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;
        private string _filterText = "";

        public SelectFromListWithFilterViewModel(SelectFromListModel m)
        {
            _theList = null;
            _model = m;
        }

        public string FilterText
        {
            get
            {
                // A null filter reads as empty, which makes FilteredList return the whole list.
                return _filterText ?? "";
            }
            set
            {
                _filterText = value;
                RaisePropertyChanged("FilterText");
                RaisePropertyChanged("FilteredList");
            }
        }

        public List<object> TheList
        {
            get
            {
                return _theList;
            }

            set
            {
                RaisePropertyChanged("TheList");

                bool WasEmpty = _theList == null;
                _theList = value;


                // Only the first assignment, made while the list is still null, preselects its
                // first item into the model.
                if (WasEmpty)
                {
                    if (_theList.Count > 0)
                    {
                        _model.Item = _theList[0];
                    }
                }
                RaisePropertyChanged("FilteredList");
            }
        }

        public List<object> FilteredList
        {
            get
            {
                if (_theList == null) return null;
                if (string.IsNullOrEmpty(FilterText)) return _theList;
                // Case-insensitive substring match on each item's ToString. For example, the
                // filter "dash" keeps "Center Dash" and drops "Solid". An empty filter returns the
                // same list object rather than a copy.
                return _theList.Where(x => x.ToString().ToUpperInvariant().Contains(FilterText.ToUpperInvariant())).ToList();
            }
        }


        public object ActiveItem
        {
            get
            {
                return _model.Item;
            }
            set
            {
                _model.Item = value;
                RaisePropertyChanged("ActiveItem");
            }
        }


    }
}
