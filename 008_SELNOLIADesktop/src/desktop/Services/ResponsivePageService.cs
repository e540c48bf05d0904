/*
 * Shrinks a WPF page's layout in place. Apply stretches the page's root element and clears its
 * transforms, then walks the whole visual tree below it. On the way it caps large margins and
 * paddings, lowers control heights, widths and font sizes to fixed compact values, and locks down
 * DataGrid editing options. Attach runs Apply immediately and again on Loaded, since before
 * loading the visual tree may have no children yet. All changes are written as local values, which
 * override values set by XAML styles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELNOLIA.Desktop.Services
{
    public static class ResponsivePageService
    {
        /// <summary>
        /// Adapta la interfaz al tamaño real del espacio disponible dentro de la ventana.
        /// HorizontalAlignment y VerticalAlignment se mantienen en Stretch para que el Grid
        /// interno reciba el ancho y alto completo del Page interno y el Scrollbar permanezca visible.
        /// </summary>
        public static void Attach(Page page)
        {
            Apply(page);
            // Loaded can fire more than once, for example when the page is added to the tree
            // again, and each time the whole pass runs again.
            page.Loaded += (_, _) => Apply(page);
        }

        public static void Apply(Page page)
        {
            // A page whose content is null or not a FrameworkElement is left unchanged.
            if (page.Content is not FrameworkElement host)
                return;

            host.MinWidth = 0;
            host.MaxWidth = double.PositiveInfinity;
            host.HorizontalAlignment = HorizontalAlignment.Stretch;
            host.VerticalAlignment = VerticalAlignment.Stretch;
            host.LayoutTransform = null;
            host.RenderTransform = null;
            host.UseLayoutRounding = true;
            host.SnapsToDevicePixels = true;

            ApplyCompactDensity(host);
        }

        private static void ApplyCompactDensity(DependencyObject parent)
        {
            // This is a depth-first walk over visual children, so template parts such as a
            // DatePicker's inner text box are compacted too. Every element gets margin capping,
            // plus at most one type-specific step chosen by the first matching type.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is FrameworkElement element)
                    CompactElementSpacing(element);

                if (child is TextBox textBox)
                    CompactInput(textBox);
                else if (child is PasswordBox passwordBox)
                    CompactInput(passwordBox);
                else if (child is ComboBox comboBox)
                    CompactInput(comboBox);
                else if (child is DatePicker datePicker)
                    CompactInput(datePicker);
                else if (child is Button button)
                    CompactButton(button);
                else if (child is Border border)
                    CompactBorder(border);
                else if (child is DataGrid dataGrid)
                    CompactDataGrid(dataGrid);
                else if (child is TextBlock textBlock)
                    CompactTextBlock(textBlock);

                ApplyCompactDensity(child);
            }
        }

        private static void CompactElementSpacing(FrameworkElement element)
        {
            var margin = element.Margin;
            // If any side is 20 or more, every side is capped at 16; otherwise any side of 14 or
            // more caps every side at 12. For example, (24,8,24,8) becomes (16,8,16,8), and
            // margins under 14 on all sides stay as they are.
            if (margin.Left >= 20 || margin.Top >= 20 || margin.Right >= 20 || margin.Bottom >= 20)
            {
                element.Margin = new Thickness(
                    Math.Min(margin.Left, 16),
                    Math.Min(margin.Top, 16),
                    Math.Min(margin.Right, 16),
                    Math.Min(margin.Bottom, 16));
            }
            else if (margin.Left >= 14 || margin.Top >= 14 || margin.Right >= 14 || margin.Bottom >= 14)
            {
                element.Margin = new Thickness(
                    Math.Min(margin.Left, 12),
                    Math.Min(margin.Top, 12),
                    Math.Min(margin.Right, 12),
                    Math.Min(margin.Bottom, 12));
            }
        }

        private static void CompactBorder(Border border)
        {
            var padding = border.Padding;
            // Any side of 18 or more caps all sides at 12, and 14 to 17 caps them at 10. For
            // example, (20,6,20,6) becomes (12,6,12,6).
            if (padding.Left >= 18 || padding.Top >= 18 || padding.Right >= 18 || padding.Bottom >= 18)
            {
                border.Padding = new Thickness(
                    Math.Min(padding.Left, 12),
                    Math.Min(padding.Top, 12),
                    Math.Min(padding.Right, 12),
                    Math.Min(padding.Bottom, 12));
            }
            else if (padding.Left >= 14 || padding.Top >= 14 || padding.Right >= 14 || padding.Bottom >= 14)
            {
                border.Padding = new Thickness(
                    Math.Min(padding.Left, 10),
                    Math.Min(padding.Top, 10),
                    Math.Min(padding.Right, 10),
                    Math.Min(padding.Bottom, 10));
            }
        }

        private static void CompactInput(Control control)
        {
            // A NaN Height means auto-sized. Auto heights and heights of 34 or more become 30,
            // while explicit heights below 34 are kept.
            if (double.IsNaN(control.Height) || control.Height >= 34)
                control.Height = 30;
            control.FontSize = Math.Min(control.FontSize, 12);
            control.Padding = new Thickness(7, 2, 7, 2);

            if (!double.IsNaN(control.Width))
            {
                // Widths of 420 or more become 230, widths from 300 up to 420 become 260, and
                // widths below 300 or auto widths are kept.
                if (control.Width >= 420)
                    control.Width = 230;
                else if (control.Width >= 340)
                    control.Width = 260;
                else if (control.Width >= 300)
                    control.Width = 260;
            }
        }

        private static void CompactButton(Button button)
        {
            if (double.IsNaN(button.Height) || button.Height >= 34)
                button.Height = 30;
            button.FontSize = Math.Min(button.FontSize, 12);
            button.Padding = new Thickness(8, 2, 8, 2);
            // MinWidth is only ever lowered to 72, never raised.
            button.MinWidth = Math.Min(button.MinWidth, 72);

            if (!double.IsNaN(button.Width))
            {
                // Widths are reduced relative to their current value, so 180 becomes 154. A
                // repeated Apply reduces them again, taking 154 to 134.
                if (button.Width >= 170)
                    button.Width -= 26;
                else if (button.Width >= 140)
                    button.Width -= 20;
                else if (button.Width >= 110)
                    button.Width -= 14;
            }
        }


        /// <summary>
        /// Sets fixed row and header heights and font size, and turns off row adding, deleting and
        /// resizing and column resizing and reordering. Sorting stays enabled, and row and column
        /// virtualization are turned on.
        /// </summary>
        private static void CompactDataGrid(DataGrid dataGrid)
        {
            dataGrid.RowHeight = 25;
            dataGrid.ColumnHeaderHeight = 28;
            dataGrid.FontSize = 11.5;
            dataGrid.CanUserAddRows = false;
            dataGrid.CanUserDeleteRows = false;
            dataGrid.CanUserResizeRows = false;
            dataGrid.CanUserResizeColumns = false;
            dataGrid.CanUserReorderColumns = false;
            dataGrid.CanUserSortColumns = true;
            dataGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
            dataGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            dataGrid.VerticalAlignment = VerticalAlignment.Stretch;
            dataGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            dataGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            dataGrid.EnableRowVirtualization = true;
            dataGrid.EnableColumnVirtualization = true;
        }

        private static void CompactTextBlock(TextBlock textBlock)
        {
            // Font sizes of 28 or more become 22, sizes from 14 up to 28 become 12, and smaller
            // sizes are untouched.
            if (textBlock.FontSize >= 28)
                textBlock.FontSize = 22;
            else if (textBlock.FontSize >= 14)
                textBlock.FontSize = 12;
        }
    }
}
