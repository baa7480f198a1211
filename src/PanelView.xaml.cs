/*
 * Shows a header panel with the current market's description and a fixed version label, and passes
 * its refresh, edit and info taps to subscribers as events. The edit image toggles between
 * "Enable" and "Disable" states. Each state is kept in the image's CommandParameter and copied
 * into EditCommandParameter before the edit event fires, so handlers read the new state. The
 * business tap replaces two pages with a business lines view.
 */
using Client.Data;
using Client.Model;
using Client.Services;
using Client.ViewModel;
using System;
using System.Net.Http;
using System.Reflection;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Client.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PanelView : ContentView
	{
		public Model.Range range { get; set; }

        public string EditCommandParameter { get; set; }
		public PanelView()
		{
			InitializeComponent ();			
		}
		/// <summary>
		/// Chains to the parameterless constructor first, so the XAML labels exist before
		/// SetPanelShape writes to them.
		/// </summary>
		public PanelView(Client.Model.Range range_) :this()
		{
			this.range = range_;
			SetPanelShape();
		}

		private async void SetPanelShape()
		{
			// The market id comes from the "market" preference, which is null when that key is
			// unset.
			Market market = RealmService.getMarket(Preferences.Get("market", null));
			lblMarket.Text = "Market: " + market.descrizione;
			lblVersion.Text = "Version: 4.3";
		}

		private async void Business_Click(object sender, EventArgs e)
        {
			// Pops the current page and the one below it, then pushes a business lines view built
			// with null.
			await Navigation.PopAsync();
			await Navigation.PopAsync();
            await Navigation.PushAsync(new BusinessLinesView(null));
		}

		public event EventHandler RefreshButtonClicked;
		protected virtual void OnRefreshButtonClicked(EventArgs e)
		{
			RefreshButtonClicked?.Invoke(this, e);
		} 

		private void RefreshButton_Click(object sender, EventArgs e)
		{
			OnRefreshButtonClicked(e);
		}

		public event EventHandler EditButtonClicked;
		protected virtual void OnEditButtonClicked(EventArgs e)
		{
			EditButtonClicked?.Invoke(this, e);
		}

        private void EditButton_Click(object sender, EventArgs e)
        {
            // "Enable" switches to the alternate icon and the "Disable" state, and any other value
            // switches back. Both branches raise the event after the property changes.
            if (imgEdit.CommandParameter.ToString() == "Enable")
            {
                imgEdit.Source = ImageSource.FromResource("Client.Assets.img.edit_acceso.png", typeof(PanelView).GetTypeInfo().Assembly);
                imgEdit.CommandParameter = "Disable";
                EditCommandParameter = "Disable";
                OnEditButtonClicked(e);
            }
            else
            {
                imgEdit.Source = ImageSource.FromResource("Client.Assets.img.edit.png", typeof(PanelView).GetTypeInfo().Assembly);
                imgEdit.CommandParameter = "Enable";
                EditCommandParameter = "Enable";
                OnEditButtonClicked(e);
            }
        }

		public event EventHandler InfoButtonClicked;
        protected virtual void OnInfoButtonClicked(EventArgs e)
        {
            InfoButtonClicked?.Invoke(this, e);
        }

        private void Info_Click(object sender, EventArgs e)
        {
            OnInfoButtonClicked(e);
        }
    }
}
