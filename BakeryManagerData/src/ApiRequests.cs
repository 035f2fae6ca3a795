namespace BakeryManager.Data;

using System;
using System.Collections.Generic;

// Request bodies for the endpoints that change an order one field (or one action) at a time.
public record StatusRequest(OrderStatus Status);
public record MoveRequest(DateTime DueAt);
public record LabelRequest(string Label);
/// <summary>
/// A null After means no follow-up date is given.
/// </summary>
public record FollowUpRequest(DateTime? After);
/// <summary>
/// ConfirmIfEnquiry is optional: null leaves the order's status as it is, a value is the status to
/// set when the order is still an enquiry.
/// </summary>
public record PaymentRequest(Payment Payment, OrderStatus? ConfirmIfEnquiry);

// The answer to an import: how many orders were added, skipped, which sheets were read.
public record ImportResult(int Imported, int AlreadyThere, int NewCustomers, int MissingDate, List<string> Sheets);

// The answer to a sync: what the server has now, since the moment the device asked about.
public record SyncResult(DateTime Now, bool Full, List<Order> Orders, List<int> Deleted, DateTime SharedChangedAt, List<Document> Documents, List<Customer> Customers, List<OrderActivity> Activity, List<int> DeletedCustomers);

/// <summary>
/// Only the name comes back from an upload; the picture itself stays with the server.
/// </summary>
public record UploadedPicture(string Name);
