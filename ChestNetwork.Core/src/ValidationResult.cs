/*
 * ValidationIssue records one problem found on a container, optionally naming item, quality, slot
 * and required versus available amounts. ValidationResult wraps a list of these and is valid
 * exactly when that list is empty.
 */
using System;
using System.Collections.Generic;

namespace ChestNetwork.Core;

public sealed record ValidationIssue(
    ValidationIssueKind Kind,
    string ContainerId,
    string? ItemId = null,
    int? Quality = null,
    long Required = 0,
    long Available = 0,
    int? Slot = null);

public sealed class ValidationResult
{
    public static ValidationResult Valid { get; } = new(Array.Empty<ValidationIssue>());

    internal ValidationResult(IReadOnlyList<ValidationIssue> issues)
    {
        Issues = issues;
    }

    public bool IsValid => Issues.Count == 0;

    public IReadOnlyList<ValidationIssue> Issues { get; }
}
