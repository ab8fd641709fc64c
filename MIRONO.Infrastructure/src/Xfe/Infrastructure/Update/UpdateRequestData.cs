/*
 * A property bag of user and installation details for an update request. It stores the user's
 * offset from UTC as a TimeSpan.
 */
using System;

namespace Xfe.Infrastructure.Update
{
   public class UpdateRequestData
   {
      public string Email { get; set; }
      public string Serial { get; set; }
      public string CompanyName { get; set; }
      public string UserLastName { get; set; }
      public string UserFirstName { get; set; }
      public TimeSpan UTCOffset { get; set; }
   }
}
