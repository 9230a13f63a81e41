/*
 * Pairs a chest slot with the piece fingerprint seen there.
 */
using ChestNetwork.Core.Credit;

namespace ChestNetwork.Core.Panel;

public sealed record PanelPiece(ChestSlot Slot, PieceFingerprint Seen);
