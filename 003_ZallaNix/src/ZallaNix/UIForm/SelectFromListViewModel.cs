/*
 * View model for SelectFromList. It exposes the list to show and routes the active item into the
 * shared SelectFromListModel, so the caller can read the choice after the window closes.
 */
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    public class SelectFromListViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;

        public SelectFromListViewModel(SelectFromListModel m)
        {
            _theList = null;
            _model = m;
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

                // Only the first assignment, made while the list is still null, preselects its
                // first item; later assignments keep the current choice.
                bool WasEmpty = _theList == null;
                _theList = value;


                if (WasEmpty)
                {
                    if (_theList.Count > 0)
                    {
                        _model.Item = _theList[0];
                    }
                }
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
