/*
 * Writes one audit entry per call by loading the store's data, appending the entry through the
 * store's static helper and saving the whole data back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteTix.Models;

namespace ValteTix.Services;

public sealed class AuditLogService
{
    private readonly EvtetecStore _store;

    public AuditLogService(EvtetecStore store)
    {
        _store = store;
    }

    public void Record(
        string entityType,
        Guid? entityId,
        string entityLabel,
        string action,
        string fieldName,
        string oldValue,
        string newValue,
        string source,
        string note,
        Guid? employeeId = null)
    {
        // Each call does a full load and save, so several changes recorded together cost one round
        // trip each.
        var data = _store.Load();
        EvtetecStore.AddAuditLogEntry(data, employeeId, entityType, entityId, entityLabel, action, fieldName, oldValue, newValue, source, note);
        _store.Save(data);
    }
}
