/*
 * Defines three named view modes, with Chooser as the default zero value.
 */
namespace RemoteViewer.Mobile.ViewModels;

public enum ViewMode { Chooser, Code, Unattended }
