/*
 * Help center that loads the guide list once, filters it by the search box, and shows the topics
 * grouped by category. Whichever guide is selected fills the article panel and sets the mascot's
 * mood. _topics must be assigned before ShowResults runs, and the TextChanged handler checks for
 * it because the event can fire during InitializeComponent. Each refilter tries to keep the
 * current topic selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Controls;

namespace SELNOLIA.Desktop.Views;

public partial class HelpCenterWindow : Window
{
    private readonly HelpCenterService _service = new();
    private readonly List<HelpCenterTopicModel> _topics;

    public HelpCenterWindow(string? topicKey = null)
    {
        InitializeComponent();
        _topics = _service.ObtenerTemas();
        // The window is fitted to the screen work area before its first layout.
        DialogViewportService.FitToWorkArea(this);
        ShowResults(topicKey);
        Loaded += (_, _) => Search.Focus();
    }

    private void ShowResults(string? preferred = null)
    {
        // An explicitly requested key wins. Otherwise the key of the current selection is carried
        // across refilters so the reader keeps the same article.
        var selected = preferred ?? (Topics.SelectedItem as HelpCenterTopicModel)?.Key;
        var results = _service.Buscar(_topics, Search.Text);
        // A new grouped view is built on every search, so grouping by Categoria is reapplied to
        // each filtered list.
        var view = new ListCollectionView(results);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HelpCenterTopicModel.Categoria)));
        Topics.ItemsSource = view;
        ResultCount.Text = $"{results.Count} de {_topics.Count} guías";
        // If the preferred topic is filtered out, the first result is selected; with no results,
        // current is null and the empty state is shown instead of the article.
        var current = results.FirstOrDefault(t => t.Key == selected) ?? results.FirstOrDefault();
        Topics.SelectedItem = current;
        if (current != null) Topics.ScrollIntoView(current);
        ArticleScroll.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;
        EmptyState.Visibility = current == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // _topics is still null while InitializeComponent runs, so early TextChanged events are
        // ignored.
        if (_topics != null) ShowResults();
    }

    private void Topics_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection becomes null when a search has no matches; the old article text stays, but
        // ShowResults hides it.
        if (Topics.SelectedItem is not HelpCenterTopicModel topic) return;
        Category.Text = topic.Categoria;
        ArticleTitle.Text = topic.Titulo;
        Purpose.Text = topic.Resumen;
        Before.Text = topic.Antes;
        Steps.Text = topic.Pasos;
        Effects.Text = topic.Efectos;
        Problems.Text = topic.Problemas;
        Tip.Text = topic.Recomendacion;

        // A null or unrecognized mood name falls back to Idle, because TryParse returns false for
        // both.
        Mascot.Mood = System.Enum.TryParse<MiniSelnoliaMood>(topic.Mood, out var mood) ? mood : MiniSelnoliaMood.Idle;
        ArticleScroll.ScrollToTop();
        // The fade-in runs only when Windows has client-area animations enabled.
        if (SystemParameters.ClientAreaAnimation)
        {
            Article.BeginAnimation(OpacityProperty, new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(140)));
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        Search.Clear();
        Search.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
