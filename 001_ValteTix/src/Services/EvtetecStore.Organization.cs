using ValteTix.Models;

namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    public static decimal NetUnitPrice(decimal grossPrice, decimal vatRate) => RoundMoney(grossPrice / (1m + vatRate / 100m));

    public static decimal GrossUnitPrice(decimal netPrice, decimal vatRate) => RoundMoney(netPrice * (1m + vatRate / 100m));

    /// <summary>
    /// Runs a reminder batch: one reminder of the given type per invoice through
    /// CreatePaymentReminder, and records the run with one item per document (its result or its
    /// refusal).
    /// </summary>
    public BatchRun RunDocumentBatch(IEnumerable<Guid> documentIds, string action, string reminderType, string note, Guid? employeeId)
    {
        var numbers = Load().Documents.ToDictionary(x => x.Id, x => x.Number);
        var run = new BatchRun { Action = action, Note = string.IsNullOrWhiteSpace(note) ? reminderType : note, EmployeeId = employeeId, DocumentIds = documentIds.ToList() };
        foreach (var id in run.DocumentIds)
        {
            var item = new BatchRunItem { DocumentId = id, SourceNumber = numbers.GetValueOrDefault(id, "") };
            try
            {
                var reminder = CreatePaymentReminder(id, reminderType, false);
                item.ResultDocumentId = reminder.Id;
                item.Status = "OK";
                item.Message = $"{reminder.Type} {reminder.Number} erstellt";
            }
            catch (InvalidOperationException exception)
            {
                item.Status = "Fehler";
                item.Message = exception.Message;
            }
            run.Items.Add(item);
        }

        run.Status = run.Items.All(x => x.Status == "OK") ? "Abgeschlossen" : "Mit Fehlern";
        var data = Load();
        data.BatchRuns.Add(run);
        Save(data);
        return run;
    }
}
