/*
 * Contracts for reading what a player is playing. IBgmHelper fills the title, lyric, translation,
 * next-lyric and progress strings by reference. IPositionProvider follows one player process and
 * gives its position. ISongProvider gives the latest song of three players.
 */
using System;

namespace bgm.Abstract
{
    /// <summary>
    /// The console app's side of helper 001.
    /// </summary>
    public interface IBgmHelper : IDisposable
    {
        void GetMusic(ref string title, ref string lyric, ref string trans, ref string nextLyric, ref string progress);
    }

    public interface IPositionProvider : IDisposable
    {
        void UpdatePlatformProcess(string platform, int processId);
        double GetPlatformPosition();
    }

    public interface ISongProvider : IDisposable
    {
        string GetLatestCloudSong();
        string GetLatestKugouSong();
        string GetLatestQQSong();
    }

    public interface IBgmShowService
    {
    }

    public interface ICaptureService : IDisposable
    {
    }
}
