/*
 * Names the two pairing actions a confirmation can cover: rotating the token or revoking.
 */
namespace Telsaren.Studio.Views;

internal enum ExternalAgentPairingConfirmationAction
{
    RotateToken,
    Revoke
}
