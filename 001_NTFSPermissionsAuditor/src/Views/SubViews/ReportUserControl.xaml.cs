/*
 * Links the report view to its ReportViewModel. The view model raises events that resize the
 * error-log row or collapse the folder tree, and selecting the principal tab asks the view model
 * to build that view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Views.SubViews;

/// <summary>
/// Interaction logic for ReportUserControl.xaml
/// </summary>
public partial class ReportUserControl : UserControl
{
    public ReportUserControl()
    {
        InitializeComponent();
        // The handler casts DataContext to ReportViewModel, so it must be set by the time Loaded
        // fires.
        Loaded += ReportUserControl_Loaded;
    }

    void ReportUserControl_Loaded(object sender, RoutedEventArgs e)
    {
        ((ReportViewModel)DataContext).OnCollapseErrorLogSplitter += 
            ReportUserControl_OnCollapseErrorLogSplitter;
        ((ReportViewModel)DataContext).OnExpandErrorLogSplitter +=
            ReportUserControl_OnExpandErrorLogSplitter;

        ((ReportViewModel)DataContext).OnResetFolderTree += ReportUserControl_OnResetFolderTree;
    }

    void ReportUserControl_OnResetFolderTree(object? sender, EventArgs e)
    {
        // raised from the filter's background task too: the tree belongs to the UI thread
        Dispatcher.Invoke(ResetFolderTree);
    }

    private void ReportUserControl_OnExpandErrorLogSplitter(object? sender, EventArgs e)
    {
        // This only reveals a hidden row: a row at 30 or 200 keeps its height.
        if (ErrorExpanderRow.Height.Value == 0.0)
        {
            ErrorExpanderRow.Height = new GridLength(30);
        }
    }

    void ReportUserControl_OnCollapseErrorLogSplitter(object? sender, EventArgs e)
    {
        ErrorLogExpander.IsExpanded = false;
        // Setting IsExpanded to false first fires ErrorLogExpander_Collapsed, which sets the row
        // to 30. The height is then set to 0, which hides the row; in the reverse order the row
        // would end at 30.
        ErrorExpanderRow.Height = new GridLength(0);
    }

    void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selector controls inside the tabs also
        // reach this handler; the check keys on the tab state alone.
        if (PrincipalViewTab.IsSelected)
        {
            ((ReportViewModel)DataContext).PreparePrincipalView(false, 0, ExportFormats.CSV);
        }
    }

    private void ErrorLogExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        ErrorExpanderRow.Height = new GridLength(30);
    }

    private void ErrorLogExpander_Expanded(object sender, RoutedEventArgs e)
    {
        ErrorExpanderRow.Height = new GridLength(200);
    }

    void  ResetFolderTree()
    {
        foreach (Folder item in TreeView.Items)
        {
            CollpaseTreeviewItems(item);
        }
            
        // This guard avoids reading Items[0] on an empty tree.
        if (TreeView.Items.Count > 0)
        {
            Application.Current.Dispatcher.Invoke(
                    new Action((() =>
                    {
                        TreeView.ClearSelection();
                        // The tree ends with every folder collapsed except the first root, which
                        // is selected and expanded.
                        TreeView.SelectedTreeItem = TreeView.Items[0];
                        ((Folder)TreeView.SelectedTreeItem).Expanded = true;
                    }
                )));
        }
    }

    private void CollpaseTreeviewItems(Folder Item)
    {
        Item.Expanded = false;

        foreach (Folder childItem in Item.ChildFolders)
        {
            childItem.Expanded = false;
            // The loop collapses each child before descending into it. The recursive call then
            // sets that child's Expanded to false a second time.
            if (childItem.ChildFolders.Count > 0)
            {
                CollpaseTreeviewItems(childItem);
            }
        }
    }
}
