/*
 * Base view model that adds an overridable id and a ProVersionOnly event, which subclasses raise
 * through OnProVersionOnly with a null sender.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace NTFSPermissionsAuditor.ViewModels
{
    public class ViewModelBaseWithId : ObservableObject
    {
        public virtual int ViewModelId { get; set; }

        public virtual event EventHandler<ProOnlyEventArgs>? ProVersionOnly;

        protected void OnProVersionOnly(ProOnlyEventArgs args) => ProVersionOnly?.Invoke(null, args);
    }
}
