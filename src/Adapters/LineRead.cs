/*
 * One reading of the active rescue's needs and tracker, together with its raw progress and
 * affinity.
 */
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

internal sealed record LineRead(NeedState Need, Tracker Tracker, int Progress, int Affinity);
