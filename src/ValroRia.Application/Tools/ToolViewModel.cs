/*
 * A view model that lets a user pick a tool operation, run it on the input text on a background
 * thread, and show the result or an error message. RunAsync copies the input and the operation
 * before calling ToolEngine.Execute, so edits made during a run don't reach it. Clear cancels any
 * run in progress before resetting the fields. OperationCompleted fires after a successful run or
 * an externally recorded result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ValroRia.Core.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValroRia.Application.Tools;

public partial class ToolViewModel : ObservableObject
{
    [ObservableProperty]
    private ToolOperation selectedOperation = ToolEngine.Operations[0];

    [ObservableProperty]
    private string input = "";

    [ObservableProperty]
    private string output = "";

    [ObservableProperty]
    private string message = "";

    public IReadOnlyList<ToolOperation> Operations => ToolEngine.Operations;
    public event Action<ToolOperation>? OperationCompleted;

    /// <summary>
    /// Lets a check done elsewhere publish its output here, raising OperationCompleted for the
    /// current selection.
    /// </summary>
    public void RecordExternalResult(string output)
    {
        Output = output;
        Message = "Проверка завершена. Выполнен один запрос без чтения тела ответа.";
        OperationCompleted?.Invoke(SelectedOperation);
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task RunAsync(CancellationToken ct)
    {
        Message = "";
        if (SelectedOperation is null)
        {
            Message = "Выберите операцию.";
            return;
        }

        var source = Input;
        var selected = SelectedOperation;
        var operation = selected.Id;

        try
        {
            Output = await Task.Run(() => ToolEngine.Execute(operation, source, ct), ct);
            Message = "Готово.";
            OperationCompleted?.Invoke(selected);
        }
        catch (OperationCanceledException)
        {
            Message = "Операция отменена.";
        }
        catch (Exception ex) when (ex is
            ArgumentException or
            FormatException or
            JsonException or
            XmlException or
            RegexMatchTimeoutException)
        {
            // Only the exception types listed above become a user message; any other exception
            // escapes the command.
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        RunCommand.Cancel();
        Input = "";
        Output = "";
        Message = "";
    }

    /// <summary>
    /// The tuple assignment exchanges both values in one step, so the output can be fed back as
    /// input.
    /// </summary>
    [RelayCommand]
    private void Swap()
        => (Input, Output) = (Output, Input);
}
