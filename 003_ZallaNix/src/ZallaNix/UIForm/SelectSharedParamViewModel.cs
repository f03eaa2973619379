/*
 * Puts the model's parameters behind the picker's bindings: typed text narrows the list shown, and
 * the pick is written straight into the model.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>The shared parameter picker: the parameters, filtered by what is typed, and the one picked.</summary>
    public class SelectSharedParamViewModel : ViewModelBase
    {
        private readonly SelectSharedParamModel model;
        private string _filterText = "";

        public SelectSharedParamViewModel(SelectSharedParamModel model)
        {
            this.model = model;
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                // Null becomes empty so the filter never trims null. Raising Parameters makes the
                // list read the new filtered set.
                _filterText = value ?? "";
                RaisePropertyChanged(nameof(FilterText));
                RaisePropertyChanged(nameof(Parameters));
            }
        }

        /// <summary>
        /// Matches anywhere in the display text, ignoring case and the typed text's outer spaces: "
        /// pump " keeps "Pump Load". Blank text returns the model's list; otherwise each read
        /// builds a new list.
        /// </summary>
        public List<DMSharedParameterClass> Parameters => string.IsNullOrWhiteSpace(_filterText)
            ? model.Parameters
            : model.Parameters.Where(p => (p.DialogDisplay ?? "").IndexOf(_filterText.Trim(), System.StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

        public DMSharedParameterClass Selected
        {
            get => model.SelectedParameter;
            set
            {
                model.SelectedParameter = value;
                RaisePropertyChanged(nameof(Selected));
                // CanOK follows the selection, so the bindings must check it again.
                RaisePropertyChanged(nameof(CanOK));
            }
        }

        public bool CanOK => model.SelectedParameter != null;
    }
}
