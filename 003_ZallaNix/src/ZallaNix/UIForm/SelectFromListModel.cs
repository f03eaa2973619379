/*
 * Holds the item chosen in a list dialog; the view model writes it and the caller reads it
 * afterwards.
 */
namespace ZallaNix.UIForm
{
    public class SelectFromListModel
    {
        private object _item;

        public SelectFromListModel()
        {
            _item = null;
        }

        public object Item
        {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
            }
        }
    }
}
