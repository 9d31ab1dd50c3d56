/*
 * Transmit states are numbered from 1, so zero matches no named state.
 */
namespace TelvoBex.Domain.Enums;

public enum TransmitStatus
{
    Pending = 1,
    Sending = 2,
    Sent = 3,
    Failed = 4,
    Dead = 5,
}
