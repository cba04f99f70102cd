/*
 * Carries a toast's title, text and icon, plus an optional URL and action for activation, sent
 * through the mediator.
 */
using System;

namespace Jalsatro.WinClient.ViewModels
{
    public class ToastMessage
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public ToastIcon ToastIcon { get; set; }
        public string ActivationUrl { get; set; }
        public Action ActivationAction { get; set; }
    }
}
