using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  public class RoutingNumberFilter : IFilterMessages, IDisposable
  {
    #region Members
    private bool filtered;
    private string reason;
    #endregion

    public event Dispatch OnDispatch;
    public event Record OnRecord;
    public event JournalEntry OnPostEntry;

    public string Filter(string message, string cell, bool inbound)
    {
      if(string.IsNullOrEmpty(message))
      {
        return(message);
      }

      // Matches do not overlap. An 18-digit run yields two candidates, and a 10-digit run yields
      // one, its first nine digits.
      MatchCollection mc9 = Regex.Matches(message, @"[0-9]{9}");
      if(mc9.Count <= 0)
      {
        return(message);
      }

      List<string> routers = new List<string>();
      string filteredMessage = message;
      foreach(Match m in mc9)
      {
        if(Utilities.IsValidRoutingNumber(m.Value))
        {
          routers.Add(m.Value);
          // Replace masks every occurrence of the value, including copies inside longer digit
          // runs.
          filteredMessage = filteredMessage.Replace(m.Value, "*********");
        }
      }

      if(routers.Count <= 0)
      {
        // There were no banking routing numbers... Let's not block the message...
        return(message);
      }

      // filtered and reason stay set for every later call on this instance, because nothing here
      // resets them.
      reason = "A bank routing number was detected in the message.";
      filtered = true;

      // If the message is not inbound just return the filtered message...
      if(!inbound)
      {
        // Outbound filtered message...
        return(filteredMessage);
      }

      // Now lets disclose what was filtered in the message to the sender only...
      string s = string.Format("Oh no... {0} The recipient will not receive the number. Please call [@clientphone] to arrange a payment.", reason);

      // Lets send this ourselves and NOT have to rely on the caller to send this to the sender...
      if(OnDispatch != null)
      {
        // On inbound messages cell is the sender, so the notice goes back to whoever sent the
        // number.
        OnDispatch(cell, s, null);
      }

      // We need to record this feedback message...
      if(OnRecord != null)
      {
        // The !inbound argument is always false here, because only inbound messages reach this
        // point.
        OnRecord(cell, s, "SYSTEM", null, false, false, false, false, false, !inbound, null, false, false, false, false, false, false, null);
      }
      return(filteredMessage);
    }

    public bool Filtered()
    {
      return(filtered);
    }

    public string Reason()
    {
      return(reason);
    }

    private void Journal(string action, string message)
    {
      if(OnPostEntry == null)
      {
        return;
      }
      OnPostEntry(action, message);
    }

    public void Dispose()
    {
      // NOTHING TO DISPOSE...
    }
  }
}
