/*
 * Client end of a named pipe to the local Exchange service that exchanges whole messages. Connect
 * replaces any previous pipe, connects with a timeout and starts an asynchronous read loop. Each
 * completed pipe message becomes an IMsgTransport passed to MessageArrived. Write sends serialized
 * messages asynchronously. Read or write failures close the pipe and raise LostConnectionEvent,
 * leaving reconnection to the caller.
 */
using System;
using System.IO.Pipes;

using System.IO;

using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Security;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Sync.MsExchange
{
   public class PipeClient
   {
       public delegate void LostConnectionDelegate();

       public event LostConnectionDelegate LostConnectionEvent;

       public delegate void MessageArrivedDelegate(IMsgTransport msg);

       public event MessageArrivedDelegate MessageArrived;

       private NamedPipeClientStream gPipe;
       private byte[] gReadBuffer;
       private MemoryStream gReadStream;

       public bool IsConnected
       {
           get
           {
               if (gPipe == null)
               {
                   return false;
               }
               return gPipe.IsConnected;
           }
       }

       /// <summary>
       /// Disposes the old pipe and resets the buffer and the partial message stream, so bytes left
       /// over from a broken message are not carried into a new connection.
       /// </summary>
       private void newPipe()
       {
           if (gPipe != null)
           {
               gPipe.Dispose();
           }
           gPipe = new NamedPipeClientStream(".", PipeConstants.PipeNameExchange, PipeDirection.InOut, PipeOptions.Asynchronous);
           gReadBuffer = new byte[PipeConstants.PipeBufferSize];
           gReadStream = new MemoryStream();
       }

       public bool Connect()
       {
           newPipe();
           bool ret = false;
           try
           {
               gPipe.Connect(PipeConstants.ClientConnectTimeoutMs);
               // ReadMode can be set only once the pipe is connected; message mode is what lets
               // IsMessageComplete mark message boundaries in the read loop.
               gPipe.ReadMode = PipeTransmissionMode.Message;
               ret = true;
               //Starting the read process
               beginRead();
           }
           catch (TimeoutException)
           {
           }
           catch (PlatformNotSupportedException)
           {
               // No message mode on this platform (Mono on Unix): the pipe is closed again and the
               // failure goes to the caller.
               gPipe.Dispose();
               throw;
           }
           catch (IOException e)
           {
               Log.Exception("Client Namedpipe", e);
           }
           // False on timeout or IO failure; the pipe object stays in place and IsConnected
           // reports false.
           return ret;
       }

       public void Write(IMessage msg)
       {
           // A message written while disconnected is dropped without notice.
           if (IsConnected)
           {
               byte[] buff = msg.Serialize().ToArray();
               MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.Out);
               // The pipe is passed as state so that the callback acts on the pipe the write
               // started on.
               gPipe.BeginWrite(buff, 0, buff.Length, pipe_writeCallback, gPipe);
           }
       }

       private void beginRead()
       {
           try
           {
               if (gPipe.IsConnected)
               {
                   gPipe.BeginRead(gReadBuffer, 0, gReadBuffer.Length, pipe_receiveData, gPipe);
               }
               else
               {
                   shutdownPipe(true);
               }
           }
           catch (IOException)
           {
               shutdownPipe(true);
           }
       }

       /// <summary>
       /// Appends each chunk to gReadStream until the pipe reports the message complete, so a
       /// message larger than PipeBufferSize arrives over several reads. The next read starts
       /// before MessageArrived runs, so a handler can still be running while another read
       /// completes.
       /// </summary>
       private void pipe_receiveData(IAsyncResult iar)
       {
           // The read may belong to a pipe that a reconnect has since replaced.
           NamedPipeClientStream pipe = (NamedPipeClientStream)iar.AsyncState;
           if (!pipe.IsConnected)
           {
               return;
           }

           IMsgTransport msg = null;
           try
           {
               MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.In);

               // read the data
               int numBytesRead = pipe.EndRead(iar);

               // Zero bytes means the other end closed the pipe.
               if (numBytesRead == 0)
               {
                   shutdownPipe(true);
                   return;
               }

               gReadStream.Write(gReadBuffer, 0, numBytesRead);

               if (pipe.IsMessageComplete)
               {
                   msg = new IMsgTransport(gReadStream);
                   // A fresh stream starts the next message.
                   gReadStream = new MemoryStream();
               }

               // "asynchronously read others.. "
               try
               {
                   // If a reconnect has disposed this pipe, the loop ends quietly.
                   pipe.BeginRead(gReadBuffer, 0, gReadBuffer.Length, pipe_receiveData, pipe);
               }
               catch (ObjectDisposedException)
               {
               }
           }
           catch (IOException)
           {
               shutdownPipe(true);
           }

           if (msg != null && MessageArrived != null)
           {
               MessageArrived(msg);
           }
       }

       private void pipe_writeCallback(IAsyncResult iar)
       {
           // The write may belong to a pipe that a reconnect has since replaced; its failure
           // does not close the new one.
           NamedPipeClientStream pipe = (NamedPipeClientStream)iar.AsyncState;
           try
           {
               pipe.EndWrite(iar);
           }
           catch (IOException)
           {
               if (pipe == gPipe)
                   shutdownPipe(true);
           }
       }

       // things come here when something fails between exe and pipe named comunication
       private void shutdownPipe(bool restart)
       {
           // Closing makes IsConnected false, so Write stops sending; LostConnectionEvent handlers
           // decide whether to call Connect again.
           gPipe.Close();
           if (LostConnectionEvent != null)
           {
               LostConnectionEvent();
           }
       }
   }
}
