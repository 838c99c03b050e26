/*
 * Holds a module name as a bindable view-model property, set once through the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels
{
    public partial class PlaceholderViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public ModuleName property from this field that raises change
        /// notifications.
        /// </summary>
        [ObservableProperty]
        private string _moduleName;

        public PlaceholderViewModel(string moduleName)
        {
            // Writing the field directly raises no change notification during construction.
            _moduleName = moduleName;
        }
    }
}
