/*
 * Builds a bar chart of item counts per type for one entity type. The constructor stores the
 * entity type and starts Init. Init fetches the type names from the service for that entity and
 * hands them to CreateSlice. It then sets the window title from an application resource chosen by
 * entity type. CreateSlice asks the service for each name's count and binds the resulting
 * name/count pairs to barChart.
 */
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.DataVisualization.Charting;
using static myCollections.Utils.Util;

namespace myCollections.Pages;
/// <summary>
/// Interaction logic for Charts.xaml
/// </summary>
public partial class Charts
{
    /// <summary>
    /// Set once in the constructor; CreateSlice reads it to choose the service for every count
    /// query.
    /// </summary>
    readonly EntityType _entityType;

    public Charts(EntityType entityType)
    {
        try
        {
            InitializeComponent();
            // Assigned before Init runs because CreateSlice, started from Init, queries counts
            // through _entityType.
            _entityType = entityType;
            Init(entityType);

        }
        catch (Exception ex)
        {
            CatchException(ex);
        }
    }

    /// <summary>
    /// The title is set only after the type names have arrived and CreateSlice has been started;
    /// entity types with no case here, such as Loan, leave the title as it was.
    /// </summary>
    private async void Init(EntityType entityType)
    {
        IList lstGenres = await GetService(entityType).GetTypesName();
        CreateSlice(lstGenres);

        switch (entityType)
        {
            case EntityType.Apps:
                Title = Application.Current.Resources["Apps"].ToString();
                break;
            case EntityType.Books:
                Title = Application.Current.Resources["Books"].ToString();
                break;
            case EntityType.Games:
                Title = Application.Current.Resources["Gamez"].ToString();
                break;
            case EntityType.Movie:
                Title = Application.Current.Resources["Movies"].ToString();
                break;
            case EntityType.Music:
                Title = Application.Current.Resources["Music"].ToString();
                break;
            case EntityType.Nds:
                Title = Application.Current.Resources["NDS"].ToString();
                break;
            case EntityType.Series:
                Title = Application.Current.Resources["Series"].ToString();
                break;
            case EntityType.XXX:
                Title = Application.Current.Resources["XXX"].ToString();
                break;
        }
    }

    void CatchException(Exception ex)
    {
        // Resets the cursor before logging the exception and showing its message in a dialog.
        Cursor = null;
        LogException(ex, string.Empty, true);
        MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString()!, ex.Message);
    }

    private async void CreateSlice(IList lstGenres)
    {
        List<KeyValuePair<string, int>> valueList = [];

        // Counts are fetched one after another, one awaited query per name, and the foreach casts
        // each list item to string.
        foreach (string item in lstGenres)
            valueList.Add(new KeyValuePair<string, int>(item, await GetService(_entityType).GetCountByType(item)));

        // The pairs are bound only once, after all counts are collected, in the order of
        // lstGenres; two names with counts 3 and 5 give two pairs, (name, 3) and (name, 5).
        barChart.DataContext = valueList;
    }
}
