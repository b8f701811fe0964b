/*
 * Prepares a project-bound copy of QC settings. It refuses a missing project or settings saved for
 * a different one, then edits a JSON round-trip copy so the caller's object is left unchanged.
 */
using System;
using System.Text.Json;
namespace BrariVia;
public static class PublicationQcConfiguration
{
    public static QcSettings ForProject(QcSettings settings, int projectId, string projectName, string apiUrl)
    {
        if (projectId <= 0)
            throw new InvalidOperationException("Choose the publication project before configuring model QC.");
        if (settings is not null && settings.ProjectId > 0 && settings.ProjectId != projectId)
            throw new InvalidOperationException("The saved QC settings belong to another project. Review the project-specific settings file.");
        var configured = settings is null ? new QcSettings()
            : JsonSerializer.Deserialize<QcSettings>(JsonSerializer.Serialize(settings));
        // From here on, key lookups in these maps ignore case, so a rule saved as "Duct" also
        // matches "duct".
        configured.CheckEnabled = new(configured.CheckEnabled ?? new(), StringComparer.OrdinalIgnoreCase);
        configured.TagRules = new(configured.TagRules ?? new(), StringComparer.OrdinalIgnoreCase);
        configured.StructuralLinkBaselines = new(configured.StructuralLinkBaselines ?? new(), StringComparer.OrdinalIgnoreCase);
        configured.ProjectId = projectId;
        configured.ProjectName = projectName ?? "";
        configured.ApiUrl = apiUrl;
        // Per-run choices are cleared, so each configured copy starts with no sheets selected and
        // with uploading of all runs off.
        configured.UploadAllRuns = false; configured.SelectedSheetIds = new();
        return configured;
    }
}
