namespace Jalsatro.WinClient
{
    public partial class MainTrayApp
    {
        /// <summary>
        /// Opens the popup if it is closed; while held, it stays open when focus moves away.
        /// </summary>
        public void HoldPopupOpen(bool hold)
        {
            var popup = TrayPopupResolved;
            if (popup == null)
                return;
            popup.StaysOpen = hold;
            popup.IsOpen = true;
        }

        public void ClosePopupFromCode()
        {
            var popup = TrayPopupResolved;
            if (popup == null)
                return;
            popup.StaysOpen = false;
            CloseTrayPopup();
        }
    }
}
