// Sends one message with SmtpClient.Send:
// dotnet run --project examples/SendMail -- HOST PORT FROM TO SUBJECT BODY [FILE...]
using System;
using Jaldavan.Net.Mail;

if (args.Length < 6)
{
    Console.Error.WriteLine("usage: SendMail HOST PORT FROM TO SUBJECT BODY [FILE...]");
    return 2;
}

MailMessage message = new MailMessage(args[2], args[3]);
message.Subject = args[4];
message.Body = args[5];
for (int i = 6; i < args.Length; i++)
{
    message.AttachFiles.Add(args[i]);
}

using (SmtpClient client = new SmtpClient(args[0], int.Parse(args[1])))
{
    client.Send(message);
}
Console.WriteLine("sent to " + args[3]);
return 0;
