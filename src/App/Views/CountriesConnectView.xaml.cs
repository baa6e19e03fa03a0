/*
 * Handles a button click by taking the clicked button's data context as a city and passing it to
 * the view model from the Caliburn.Micro IoC container, which does the connecting.
 */
using Caliburn.Micro;

using TalveTro.App.UserControls;
using TalveTro.App.ViewModels;
using TalveTro.Entity.Models;
using TalveTro.Service;

using System.Windows.Controls;
namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for CountriesConnectView.xaml
    /// </summary>
    public partial class CountriesConnectView : UserControl
    {
        public CountriesConnectView()
        {
            InitializeComponent();
        }
        void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            // The as cast to CityModel gives null for any other data context.
            var cityModel = (sender as Button).DataContext as CityModel;

            // The view model comes from the container, not from this view's DataContext.
            var countriesConnectViewModel = IoC.Get<CountriesConnectViewModel>();
            countriesConnectViewModel.ConnectCity(cityModel, false ,false, false);

        }
    }
}
