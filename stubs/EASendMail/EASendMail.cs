// Stand-in for EASendMail (commercial SMTP library, not available here): the members FormEmail calls,
// handing the SMTP work and the MIME writing to MailKit/MimeKit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace EASendMail
{
    public enum SmtpConnectType { ConnectNormal, ConnectSSLAuto }

    public class MailAddress
    {
        public MailAddress() { }
        public MailAddress(string name, string address) { Name = name; Address = address; }
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public override string ToString() => string.IsNullOrEmpty(Name) ? Address : Name + " <" + Address + ">";
    }

    /// <summary>To, Cc, Bcc. Add(string) takes one address or a list separated by ',' or ';'.</summary>
    public class AddressCollection : List<MailAddress>
    {
        public void Add(string addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses)) return;
            InternetAddressList list;
            if (InternetAddressList.TryParse(addresses.Replace(';', ','), out list) && list.Mailboxes.Any())
                foreach (MailboxAddress m in list.Mailboxes) Add(new MailAddress(m.Name ?? "", m.Address));
            else
                Add(new MailAddress("", addresses.Trim())); // rejected when the message is built (SendMail, SaveAs)
        }
    }

    public class SmtpMail
    {
        readonly List<string> attachments = new List<string>();
        string messageId;
        DateTimeOffset date;

        public SmtpMail(string licenseCode) { LicenseCode = licenseCode; }

        /// <summary>Kept as given; there is no licence check.</summary>
        public string LicenseCode { get; }
        public MailAddress From { get; set; } = new MailAddress();
        public AddressCollection To { get; } = new AddressCollection();
        public AddressCollection Cc { get; } = new AddressCollection();
        public AddressCollection Bcc { get; } = new AddressCollection();
        public string Subject { get; set; } = "";
        public string HtmlBody { get; set; } = "";
        public string TextBody { get; set; } = "";

        public void ClearAttachments() => attachments.Clear();

        /// <summary>The file is read when the message is built (SendMail, SaveAs).</summary>
        public void AddAttachment(string file) => attachments.Add(file);

        /// <summary>Writes the message as MIME (.eml); with overwrite false an existing file is an IOException.</summary>
        public void SaveAs(string file, bool overwrite)
        {
            MimeMessage message = ToMimeMessage();
            using (var stream = new FileStream(file, overwrite ? FileMode.Create : FileMode.CreateNew))
                message.WriteTo(stream);
        }

        /// <summary>Message-Id and Date stay those of the first build, so SaveAs after SendMail writes the mail sent.</summary>
        internal MimeMessage ToMimeMessage()
        {
            if (messageId == null) { messageId = MimeKit.Utils.MimeUtils.GenerateMessageId(); date = DateTimeOffset.Now; }
            var message = new MimeMessage { MessageId = messageId, Date = date, Subject = Subject ?? "" };
            message.From.Add(Mailbox(From));
            foreach (MailAddress a in To) message.To.Add(Mailbox(a));
            foreach (MailAddress a in Cc) message.Cc.Add(Mailbox(a));
            foreach (MailAddress a in Bcc) message.Bcc.Add(Mailbox(a));
            var body = new BodyBuilder { TextBody = TextBody, HtmlBody = string.IsNullOrEmpty(HtmlBody) ? null : HtmlBody };
            foreach (string file in attachments) body.Attachments.Add(file);
            message.Body = body.ToMessageBody();
            return message;
        }

        static MailboxAddress Mailbox(MailAddress a)
        {
            try { return new MailboxAddress(a.Name ?? "", (a.Address ?? "").Trim()); }
            catch (ParseException e) { throw new FormatException("Invalid e-mail address \"" + a + "\": " + e.Message, e); }
        }
    }

    public class SmtpServer
    {
        public SmtpServer(string server, int port) { Server = server; Port = port; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public SmtpConnectType ConnectType { get; set; } = SmtpConnectType.ConnectNormal;
    }

    /// <summary>The SMTP server refused a command (e.g. a recipient): ErrorMessage is the server's reply, code first.</summary>
    public class SmtpServerException : Exception
    {
        public SmtpServerException(string errorMessage, int errorCode, Exception inner) : base(errorMessage, inner)
        { ErrorMessage = errorMessage; ErrorCode = errorCode; }
        public string ErrorMessage { get; }
        /// <summary>The SMTP reply code (e.g. 550).</summary>
        public int ErrorCode { get; }
    }

    /// <summary>The connection broke, timed out or failed TLS, or a handler set cancel.</summary>
    public class SmtpTerminatedException : Exception
    {
        public SmtpTerminatedException(string message, Exception inner) : base(message, inner) { }
    }

    public class SmtpClient
    {
        public delegate void OnIdleEventHandler(object sender, ref bool cancel);
        public delegate void OnConnectedEventHandler(object sender, ref bool cancel);
        public delegate void OnSecuringEventHandler(object sender, ref bool cancel);
        public delegate void OnAuthorizedEventHandler(object sender, ref bool cancel);
        public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);

        /// <summary>All events fire on the thread that called SendMail; setting cancel aborts the sending.
        /// OnIdle fires about every 50 ms while SendMail waits (e.g. for Application.DoEvents).</summary>
        public event OnIdleEventHandler OnIdle;
        public event OnConnectedEventHandler OnConnected;
        public event OnSecuringEventHandler OnSecuring;
        public event OnAuthorizedEventHandler OnAuthorized;
        public event OnSendingDataStreamEventHandler OnSendingDataStream;

        /// <summary>Milliseconds to wait for the server to connect, answer or take data (per operation).</summary>
        public int Timeout { get; set; } = 30000;

        public void SendMail(SmtpServer server, SmtpMail mail)
        {
            MimeMessage message = mail.ToMimeMessage(); // bad address or missing attachment: thrown as is
            var pending = new ConcurrentQueue<Func<bool>>(); // events from the worker, raised here
            using (var cts = new CancellationTokenSource())
            {
                Task work = Task.Run(() => Send(server, message, pending, cts.Token));
                do
                {
                    Func<bool> raise;
                    while (pending.TryDequeue(out raise)) if (raise()) cts.Cancel();
                    if (!work.IsCompleted && Call((ref bool c) => OnIdle?.Invoke(this, ref c))()) cts.Cancel();
                } while (!((IAsyncResult)work).AsyncWaitHandle.WaitOne(50) || !pending.IsEmpty);
                try { work.GetAwaiter().GetResult(); }
                catch (Exception e) when (cts.IsCancellationRequested) { throw new SmtpTerminatedException("Sending cancelled", e); }
                catch (SmtpCommandException e) { throw new SmtpServerException((int)e.StatusCode + " " + e.Message, (int)e.StatusCode, e); }
                catch (MailKit.Security.AuthenticationException e) { throw new SmtpServerException(e.Message, 535, e); }
                catch (IOException e) when ((e.InnerException as SocketException)?.SocketErrorCode == SocketError.WouldBlock
                    || (e.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut)
                {
                    throw new SmtpTerminatedException("Timeout: the server did not answer within " + Timeout + " ms", e);
                }
                catch (Exception e) when (e is SmtpProtocolException || e is ServiceNotConnectedException || e is IOException
                    || e is TimeoutException || e is SslHandshakeException || e is System.Security.Authentication.AuthenticationException)
                {
                    throw new SmtpTerminatedException(e.Message, e);
                }
            }
        }

        delegate void Handler(ref bool cancel);
        static Func<bool> Call(Handler handler) => () => { bool cancel = false; handler(ref cancel); return cancel; };

        // MailKit gets no CancellationToken: with one it polls the socket without end and ignores Timeout.
        // A cancel disposes the client instead, which breaks off whatever it waits for.
        void Send(SmtpServer server, MimeMessage message, ConcurrentQueue<Func<bool>> pending, CancellationToken token)
        {
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            using (token.Register(client.Dispose))
            {
                if (Timeout > 0) client.Timeout = Timeout;
                var tls = server.ConnectType == SmtpConnectType.ConnectSSLAuto ? SecureSocketOptions.Auto : SecureSocketOptions.None;
                client.Connect(server.Server, server.Port, tls);
                pending.Enqueue(Call((ref bool c) => OnConnected?.Invoke(this, ref c)));
                if (client.IsSecure) pending.Enqueue(Call((ref bool c) => OnSecuring?.Invoke(this, ref c)));
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                if (!string.IsNullOrEmpty(server.User) && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                {
                    client.Authenticate(server.User, server.Password ?? "");
                    pending.Enqueue(Call((ref bool c) => OnAuthorized?.Invoke(this, ref c)));
                }
                token.ThrowIfCancellationRequested();
                client.Send(message, CancellationToken.None, new Progress(this, pending));
                try { client.Disconnect(true); } catch (Exception) { } // the mail is accepted: QUIT no longer matters
            }
        }

        sealed class Progress : ITransferProgress
        {
            readonly SmtpClient owner;
            readonly ConcurrentQueue<Func<bool>> pending;
            long lastPercent = -1;
            public Progress(SmtpClient owner, ConcurrentQueue<Func<bool>> pending) { this.owner = owner; this.pending = pending; }

            public void Report(long bytesTransferred, long totalSize)
            {
                long percent = totalSize > 0 ? bytesTransferred * 100 / totalSize : bytesTransferred >> 16;
                if (percent == lastPercent) return; // about 100 events per mail (or one per 64 KiB)
                lastPercent = percent;
                int sent = (int)Math.Min(bytesTransferred, int.MaxValue), total = (int)Math.Min(totalSize, int.MaxValue);
                pending.Enqueue(Call((ref bool c) => owner.OnSendingDataStream?.Invoke(owner, sent, total, ref c)));
            }

            public void Report(long bytesTransferred) => Report(bytesTransferred, 0);
        }
    }
}
