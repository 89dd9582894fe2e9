/*
 * Shows a stored message by ID with a timeout and signals completion through an event.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDisplayMessage
    {
        Task<IResult> DisplayMessage(int TimeOut, int MessageID);

        event EventHandler<IResult> DisplayMessageCompleted;
    }
}
