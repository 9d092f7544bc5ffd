/*
 * Plain holders for two kinds of pending attempts, each with an expiry, a consumed flag and a
 * NativeAccessState binding, plus an error carrying a numeric status and a read-only account
 * profile. Only the constructors and the mutable fields change values.
 */
using System;
using System.Threading;
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.AccessControl {
public sealed class NativeEmailAttempt {
 internal readonly string Ticket; internal readonly string Purpose; internal readonly NativeAccessState Binding; internal readonly DateTime ExpiresUtc; internal bool Consumed;
 internal NativeEmailAttempt(string ticket,string purpose,NativeAccessState binding,DateTime expires){Ticket=ticket;Purpose=purpose;Binding=binding;ExpiresUtc=expires;}
}
public sealed class NativeLinkAttempt {
 /// <summary>
 /// Gate is a one-slot semaphore, so only one holder at a time can work with this attempt's mutable
 /// polling fields.
 /// </summary>
 public readonly string UserCode; public readonly DateTime ExpiresUtc; internal readonly string DeviceCode; internal readonly string Verifier; internal readonly NativeAccessState Binding; internal DateTime NextPollUtc; internal int Interval; internal bool Consumed; internal readonly SemaphoreSlim Gate=new SemaphoreSlim(1,1);
 /// <summary>
 /// With start T, expires 600 and interval 5: ExpiresUtc is T+600s and the first NextPollUtc is
 /// T+5s. The secret argument is stored as DeviceCode.
 /// </summary>
 internal NativeLinkAttempt(string code,string secret,string verifier,NativeAccessState binding,DateTime started,int expires,int interval){UserCode=code;DeviceCode=secret;Verifier=verifier;Binding=binding;ExpiresUtc=started.AddSeconds(expires);Interval=interval;NextPollUtc=started.AddSeconds(interval);
 }
}
public sealed class NativeAccessRequestException:Exception {
 public readonly int Status;
 /// <summary>
 /// The message is the same for every status.
 /// </summary>
 internal NativeAccessRequestException(int status):base("ZENTANOR account service did not accept the request."){Status=status;
 }
}
public sealed class NativeAccountProfile { public readonly string Email; public readonly string TypeName; public readonly string DeviceStatus;
 internal NativeAccountProfile(string email,string typeName,string deviceStatus){Email=email;TypeName=typeName;DeviceStatus=deviceStatus;}
}
}
