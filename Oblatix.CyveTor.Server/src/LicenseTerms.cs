/*
 * Outcome of validation: an active flag, an optional end date and an optional seat count.
 */
#nullable enable

record LicenseTerms(bool IsActive, DateOnly? ValidUntil, int? SeatCount);
