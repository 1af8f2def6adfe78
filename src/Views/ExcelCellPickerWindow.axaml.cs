/*
 * Shows a view model's DataTable as a grid of clickable text cells and passes the clicked cell to
 * a caller-supplied callback. When the window opens it builds one template column per table column
 * and subscribes to the view model, so a replaced Table rebuilds the columns; closing removes that
 * subscription. A click turns the row's position and the column ordinal into an A1-style
 * reference, collects that column's values from the row down without trailing blanks, calls the
 * callback and then closes the window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Data;
using Avalonia.Threading;
using MultiTables.ViewModels;
using System.ComponentModel;
using Avalonia.Styling;

namespace MultiTables.Views
{
    public partial class ExcelCellPickerWindow : Window
    {
        /// <summary>
        /// Receives the reference, such as "=Sheet1!B3", and the collected column values, before
        /// the window closes. If no callback is set, a click only closes the window.
        /// </summary>
        public Action<string, List<string>>? OnCellPicked { get; set; }

        public ExcelCellPickerWindow()
        {
            InitializeComponent();
            Opened += OnOpened;
            Closing += OnClosing;
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (DataContext is ExcelCellPickerWindowViewModel vm)
            {
                // Matches the subscription in OnOpened so the view model stops calling back into a
                // closed window.
                vm.PropertyChanged -= VmOnPropertyChanged;
            }
        }

        private void OnOpened(object? sender, EventArgs e)
        {
            if (DataContext is not ExcelCellPickerWindowViewModel vm)
            {
                return;
            }

            // DataContext is read only here, so it must be set before the window is shown, or no
            // columns are built and no listener is attached.
            BuildColumns(vm.Table, vm.SheetName);
            // 注册 ViewModel 属性变化监听，便于在外部和内部动态更新表格内容
            vm.PropertyChanged += VmOnPropertyChanged;
        }

        private void BuildColumns(DataTable table, string sheetName)
        {
            ExcelDataGrid.Columns.Clear();

            foreach (DataColumn col in table.Columns)
            {
                // Copied to a local so each cell template and click handler captures its own
                // column index.
                var columnIndex = col.Ordinal;
                ExcelDataGrid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = col.ColumnName,
                    CellTemplate = new FuncDataTemplate<object>((item, _) =>
                    {
                        // Items are DataRowView because the grid binds to Table.DefaultView.
                        var rowView = (DataRowView)item!;
                        var text = new TextBlock
                        {
                            Text = rowView[columnIndex]?.ToString(),
                            Background = Brushes.Transparent // 设置背景为透明以捕获点击
                        };
                        // 单元格单击时直接选择该单元格并返回
                        text.PointerPressed += (_, e) =>
                        {
                            e.Handled = true;
                            var idx = table.Rows.IndexOf(rowView.Row);
                            var colLetter = GetExcelColumnName(columnIndex);
                            // The row index comes from table.Rows, not the view, and is made
                            // 1-based. For sheet "Data", column ordinal 2 and row index 4, this
                            // gives "=Data!C5".
                            var cellRef = $"={sheetName}!{colLetter}{idx + 1}";

                            // 收集从选中单元格到当前工作表末尾、当前列的所有数据
                            var rangeValues = new List<string>();
                            for (int i = idx; i < table.Rows.Count; i++)
                            {
                                var val = table.Rows[i][columnIndex]?.ToString() ?? string.Empty;
                                rangeValues.Add(val);
                            }
                            // 去掉末尾的空行
                            for (int i = rangeValues.Count - 1; i >= 0; i--)
                            {
                                // Only trailing blanks are removed, so ["a","","b","",""] becomes
                                // ["a","","b"]. A column that is blank from the clicked row down
                                // gives an empty list.
                                if (!string.IsNullOrEmpty(rangeValues[i])) break;
                                rangeValues.RemoveAt(i);
                            }

                            OnCellPicked?.Invoke(cellRef, rangeValues);
                            // Close is posted so it runs after this pointer handler returns.
                            Dispatcher.UIThread.Post(Close);
                        };
                        return text;
                    })
                });
            }
        }

        /// <summary>
        /// Turns a 0-based index into letters with no zero digit: 0→A, 25→Z, 26→AA. For 27, 27%26=1
        /// gives 'B', then 27/26-1=0 gives 'A', so the result is "AB".
        /// </summary>
        private string GetExcelColumnName(int index)
        {
            var name = "";
            while (index >= 0)
            {
                name = (char)('A' + (index % 26)) + name;
                index = (index / 26) - 1;
            }
            return name;
        }

        private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // SheetName is read when Table changes, so new references use the name the view model
            // holds at that moment.
            if (e.PropertyName == nameof(ExcelCellPickerWindowViewModel.Table))
            {
                if (sender is ExcelCellPickerWindowViewModel vm)
                {
                    BuildColumns(vm.Table, vm.SheetName);
                }
            }
        }
    }
}
