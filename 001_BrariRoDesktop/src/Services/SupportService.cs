/*
 * Plain data shapes for a support-ticket request, turned into JSON by System.Text.Json under the
 * lowercase names in their attributes. A ticket request holds a subject, one customer, and a list
 * of thread entries; each thread entry repeats the customer's email. Every string starts empty
 * instead of null, so an unset field becomes "" in the JSON rather than null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariRo.Desktop.Services;

// FreeScout API DTOs
public sealed class FreeScoutCustomerDto
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("firstName")]
    public string FirstName { get; set; } = string.Empty;
}

public sealed class FreeScoutThreadCustomerDto
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Type starts as "customer" and Customer starts as an empty object, so a thread built with only
/// Text set still has both fields.
/// </summary>
public sealed class FreeScoutThreadDto
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "customer";

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public FreeScoutThreadCustomerDto Customer { get; set; } = new();
}

/// <summary>
/// The defaults mean a request built with only Subject set still carries type "email", mailboxId 1,
/// an empty customer and an empty, non-null threads array.
/// </summary>
public sealed class FreeScoutTicketRequest
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "email";

    [JsonPropertyName("mailboxId")]
    public int MailboxId { get; set; } = 1;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public FreeScoutCustomerDto Customer { get; set; } = new();

    [JsonPropertyName("threads")]
    public List<FreeScoutThreadDto> Threads { get; set; } = new();
}
