/*
 * Two connection contracts to the master server: ISocketToMaster sends messages, submits jobs and
 * uploads job files, and IUserConnection covers a per-user login session. Both are disposable.
 */
using System;
using DraroTra.Logic.TpmSocket.Models;

namespace DraroTra.Logic.TpmSocket
{
    public interface ISocketToMaster : IDisposable
    {
        bool IsConnected { get; }
        string SendMessageString(string message);

        int SubmitJob(JobSubmission jobSubmission);
        bool UploadJobFile(int jobNum, string fileName);
    }

    public interface IUserConnection : IDisposable
    {
        bool Connect(string userName, string password);
        bool IsSocketConnected();
        bool AreCredentialsValid();
        void Disconnect();
        string SendMessageString(string message);
    }
}
