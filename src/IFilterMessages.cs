/*
 * Contract for a disposable filter that raises dispatch, record and journal events and reports
 * whether, and why, it filtered a message.
 */
using System;
using Zalneza;

namespace Zalneza.TextmaxxPro.Api
{
    public interface IFilterMessages : IDisposable
    {
        event Dispatch OnDispatch;
        event Record OnRecord;
        event JournalEntry OnPostEntry;
        String Filter(String message, String cell, Boolean inbound);
        Boolean Filtered();
        String Reason();
    }
}
