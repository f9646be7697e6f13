/*
 * Contract for a disposable keyword handler. IsMatch tests incoming text, Process acts on that
 * match, and the Is* queries report which kind of keyword matched.
 */
using System;
using Zalneza;

namespace Zalneza.TextmaxxPro.Api
{
    public interface ISmsKeyword : IDisposable
    {
        event Dispatch OnDispatch;
        event Record OnRecord;
        event FindMessage OnMessageLookup;
        event JournalEntry OnPostEntry;
        Boolean IsMatch(String message);
        Boolean Process();
        Boolean IsSubscribe();
        Boolean IsPay();
        Boolean IsPayOption();
        Boolean IsHelp();
        Boolean IsStop();
    }
}
