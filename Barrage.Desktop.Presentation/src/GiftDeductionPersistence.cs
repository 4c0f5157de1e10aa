/*
 * Three immutable records carry a gift deduction's outcome, either an acknowledgement with coin
 * values or a rejection with detail, plus a pending upload's attempt count and next attempt time.
 */
using System;
namespace Barrage.Desktop.Presentation;
/// <summary>
/// OldCoin and NewCoin may be null, but ProjectedNewCoin always holds a value.
/// </summary>
public sealed record GiftDeductionAcknowledgement(string GameKey,string ChargeEventId,long?OldCoin,long?NewCoin,long ProjectedNewCoin);
public sealed record GiftDeductionRejection(string GameKey,string ChargeEventId,string Detail);
public sealed record PendingGiftUpload(long Sequence,string ChargeEventId,string GameKey,string RequestJson,int AttemptCount,DateTimeOffset NextAttemptAt,string Status);
