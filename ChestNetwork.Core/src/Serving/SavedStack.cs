/*
 * One stored item stack: item id, quality and amount.
 */
namespace ChestNetwork.Core.Serving;

public sealed record SavedStack(string ItemId, int Quality, int Amount);
