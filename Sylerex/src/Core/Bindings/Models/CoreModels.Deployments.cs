/*
 * Converts deployment, webhook connector, and secret or licence check messages from the Desktop.V1
 * wire types into immutable records and back, with one record for each message type. Each record
 * pairs a static FromProto with an instance ToProto. The composite results build their nested
 * records by calling the nested type's own converters. Optional text fields follow one rule:
 * FromProto turns empty or whitespace-only strings into null, and ToProto assigns a field only
 * when its value is non-null, so an absent value stays at the wire default of an empty string.
 */
using Google.Protobuf.WellKnownTypes;

namespace Sylerex.Core.Bindings.Models;

/// <summary>
/// Immutable record of one deployment. Only the nullable members are normalised from blank to null;
/// every other member keeps whatever string the message held, including an empty one.
/// </summary>
public sealed record DeploymentView(
    string Id,
    string UserId,
    string StrategyId,
    string Name,
    string Symbol,
    string Market,
    string Mode,
    string Status,
    string StrategyVersion,
    string? AccountScope,
    string? EaVersion,
    string? LastHeartbeatAt,
    string? LastSignalAt,
    string? PausedAt,
    string? ArchivedAt,
    string CreatedAt,
    string UpdatedAt)
{
    /// <summary>
    /// Copies fields one to one. For each optional field, a blank wire value such as "" or "   "
    /// becomes null, so callers can test for absence with a null check instead of a string check.
    /// </summary>
    public static DeploymentView FromProto(Desktop.V1.DeploymentView source)
    {
        return new DeploymentView(
            source.Id,
            source.UserId,
            source.StrategyId,
            source.Name,
            source.Symbol,
            source.Market,
            source.Mode,
            source.Status,
            source.StrategyVersion,
            string.IsNullOrWhiteSpace(source.AccountScope) ? null : source.AccountScope,
            string.IsNullOrWhiteSpace(source.EaVersion) ? null : source.EaVersion,
            string.IsNullOrWhiteSpace(source.LastHeartbeatAt) ? null : source.LastHeartbeatAt,
            string.IsNullOrWhiteSpace(source.LastSignalAt) ? null : source.LastSignalAt,
            string.IsNullOrWhiteSpace(source.PausedAt) ? null : source.PausedAt,
            string.IsNullOrWhiteSpace(source.ArchivedAt) ? null : source.ArchivedAt,
            source.CreatedAt,
            source.UpdatedAt);
    }

    /// <summary>
    /// Required members are assigned in the initializer, so they must be non-null, because
    /// generated protobuf string setters reject null.
    /// </summary>
    public Desktop.V1.DeploymentView ToProto()
    {
        var result = new Desktop.V1.DeploymentView
        {
            Id = Id,
            UserId = UserId,
            StrategyId = StrategyId,
            Name = Name,
            Symbol = Symbol,
            Market = Market,
            Mode = Mode,
            Status = Status,
            StrategyVersion = StrategyVersion,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt
        };
        // The null guards skip the assignment and leave the wire field at its empty default. A
        // record built from "   " therefore round-trips to "" rather than back to the original
        // spaces.
        if (AccountScope != null) result.AccountScope = AccountScope;
        if (EaVersion != null) result.EaVersion = EaVersion;
        if (LastHeartbeatAt != null) result.LastHeartbeatAt = LastHeartbeatAt;
        if (LastSignalAt != null) result.LastSignalAt = LastSignalAt;
        if (PausedAt != null) result.PausedAt = PausedAt;
        if (ArchivedAt != null) result.ArchivedAt = ArchivedAt;
        return result;
    }
}

/// <summary>
/// Combines a deployment with its webhook details. The webhook fields are copied unchanged in both
/// directions, with no blank-to-null step.
/// </summary>
public sealed record CreateDeploymentResult(
    DeploymentView Deployment,
    string WebhookUrl,
    string WebhookToken,
    string MessageTemplate)
{
    public static CreateDeploymentResult FromProto(Desktop.V1.CreateDeploymentResult source)
    {
        // The nested deployment goes through DeploymentView.FromProto, so its optional fields get
        // the same blank-to-null handling.
        return new CreateDeploymentResult(
            DeploymentView.FromProto(source.Deployment),
            source.WebhookUrl,
            source.WebhookToken,
            source.MessageTemplate);
    }

    public Desktop.V1.CreateDeploymentResult ToProto()
    {
        return new Desktop.V1.CreateDeploymentResult
        {
            Deployment = Deployment.ToProto(),
            WebhookUrl = WebhookUrl,
            WebhookToken = WebhookToken,
            MessageTemplate = MessageTemplate
        };
    }
}

/// <summary>
/// Outcome of a secret check. Result is always copied, while ErrorCode and ErrorMessage are null
/// when the message left them blank.
/// </summary>
public sealed record ValidateSecretResult(
    string Result,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static ValidateSecretResult FromProto(Desktop.V1.ValidateSecretResult source)
    {
        return new ValidateSecretResult(
            source.Result,
            string.IsNullOrWhiteSpace(source.ErrorCode) ? null : source.ErrorCode,
            string.IsNullOrWhiteSpace(source.ErrorMessage) ? null : source.ErrorMessage);
    }

    public Desktop.V1.ValidateSecretResult ToProto()
    {
        // Result is set unconditionally, and the error fields are added only when present,
        // matching the null convention of FromProto.
        var result = new Desktop.V1.ValidateSecretResult { Result = Result };
        if (ErrorCode != null) result.ErrorCode = ErrorCode;
        if (ErrorMessage != null) result.ErrorMessage = ErrorMessage;
        return result;
    }
}

/// <summary>
/// PineConnector integration. The plaintext webhook token is carried only
/// in the result (token_once); views see (token_hint, version).
/// </summary>
public sealed record PineConnectorView(
    string Id,
    string DeploymentId,
    string DeploymentStatus,
    string TokenHint,
    int TokenVersion,
    string? LastSignalAt,
    string CreatedAt,
    string UpdatedAt)
{
    /// <summary>
    /// TokenVersion is an int and is copied as is; LastSignalAt is the only optional field here.
    /// </summary>
    public static PineConnectorView FromProto(Desktop.V1.PineConnectorView source)
    {
        return new PineConnectorView(
            source.Id,
            source.DeploymentId,
            source.DeploymentStatus,
            source.TokenHint,
            source.TokenVersion,
            string.IsNullOrWhiteSpace(source.LastSignalAt) ? null : source.LastSignalAt,
            source.CreatedAt,
            source.UpdatedAt);
    }

    public Desktop.V1.PineConnectorView ToProto()
    {
        var result = new Desktop.V1.PineConnectorView
        {
            Id = Id,
            DeploymentId = DeploymentId,
            DeploymentStatus = DeploymentStatus,
            TokenHint = TokenHint,
            TokenVersion = TokenVersion,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt
        };
        if (LastSignalAt != null) result.LastSignalAt = LastSignalAt;
        return result;
    }
}

/// <summary>
/// Connector is nullable here, unlike Deployment in CreateDeploymentResult, so a result can carry
/// error details without any connector.
/// </summary>
public sealed record PineConnectorResult(
    PineConnectorView? Connector,
    string WebhookUrl,
    string WebhookTokenOnce,
    string MessageTemplate,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static PineConnectorResult FromProto(Desktop.V1.PineConnectorResult source)
    {
        // An unset nested message reads as null in generated C# protobuf code, so the check maps
        // it to a null Connector instead of converting a missing message.
        return new PineConnectorResult(
            source.Connector is null ? null : PineConnectorView.FromProto(source.Connector),
            source.WebhookUrl,
            source.WebhookTokenOnce,
            source.MessageTemplate,
            string.IsNullOrWhiteSpace(source.ErrorCode) ? null : source.ErrorCode,
            string.IsNullOrWhiteSpace(source.ErrorMessage) ? null : source.ErrorMessage);
    }

    public Desktop.V1.PineConnectorResult ToProto()
    {
        var result = new Desktop.V1.PineConnectorResult
        {
            WebhookUrl = WebhookUrl,
            WebhookTokenOnce = WebhookTokenOnce,
            MessageTemplate = MessageTemplate
        };
        // Connector is converted through its own ToProto, which applies the same optional-field
        // guard to LastSignalAt.
        if (Connector != null) result.Connector = Connector.ToProto();
        if (ErrorCode != null) result.ErrorCode = ErrorCode;
        if (ErrorMessage != null) result.ErrorMessage = ErrorMessage;
        return result;
    }
}

/// <summary>
/// Outcome of a licence check. EntitlementState and TokenJwt are null when the message left them
/// blank.
/// </summary>
public sealed record ValidateLicenseResult(
    string Result,
    string? EntitlementState,
    string? TokenJwt)
{
    public static ValidateLicenseResult FromProto(Desktop.V1.ValidateLicenseResult source)
    {
        return new ValidateLicenseResult(
            source.Result,
            string.IsNullOrWhiteSpace(source.EntitlementState) ? null : source.EntitlementState,
            string.IsNullOrWhiteSpace(source.TokenJwt) ? null : source.TokenJwt);
    }

    public Desktop.V1.ValidateLicenseResult ToProto()
    {
        // As in ValidateSecretResult, Result is always written, and the two optional strings are
        // written only when non-null.
        var result = new Desktop.V1.ValidateLicenseResult { Result = Result };
        if (EntitlementState != null) result.EntitlementState = EntitlementState;
        if (TokenJwt != null) result.TokenJwt = TokenJwt;
        return result;
    }
}
