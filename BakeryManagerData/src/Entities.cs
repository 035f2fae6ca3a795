/*
 * Declares the fixed sets of values used for user roles, order and document status, payment
 * methods, document kinds and image kinds.
 */
using System.ComponentModel.DataAnnotations;

namespace BakeryManager.Data;

public enum Role { Owner, Staff, Admin, Driver }

public enum OrderStatus
{
    Enquiry,
    Quoted,
    Confirmed,
    Baking, Ready, Completed, Cancelled,
}

public enum PaymentMethod { Cash, Transfer, Card, Gift, Other }

public enum DocumentKind { Quotation, Invoice, Receipt }

public enum DocumentStatus { Draft, Sent, Accepted, Declined, Void }

/// <summary>
/// The sheet's Reference column lists Reference, Print and Other, and Slip has its own column, so
/// Finished appears in neither.
/// </summary>
public enum ImageKind { Reference, Print, Slip, Other, Finished }
