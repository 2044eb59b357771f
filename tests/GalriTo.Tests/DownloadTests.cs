using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.ViewModels;

namespace GalriTo.Tests;

public class DownloadTests
{
    private static async Task<(AppSession Session, Channel Movie)> SignedInWithMovieAsync(int streamId)
    {
        var session = await TestEnv.SignedInAsync();
        await session.Library!.LoadVodIfNeededAsync();
        return (session, session.Library.VodChannels.First(c => c.StreamId == streamId));
    }

    /// <summary>
    /// Enqueues the channel under the address the library builds for it, the same address
    /// AssertSameAsServedAsync fetches later.
    /// </summary>
    private static void Start(AppSession session, Channel channel) =>
        session.Downloads!.Enqueue(channel, session.Library!.StreamUrl(channel)!);

    private static async Task AssertSameAsServedAsync(AppSession session, Channel channel)
    {
        // Fetches the whole stream again without a Range header and compares it to the finished
        // local file. The stub computes each byte from the stream id and offset, so a resume that
        // writes at the wrong offset shows up as a mismatch.
        var served = await new HttpClient().GetByteArrayAsync(session.Library!.StreamUrl(channel));
        var local = session.Downloads!.LocalFileUri(channel.Id)!;
        Assert.True(local.IsFile);
        Assert.Equal(served, await File.ReadAllBytesAsync(local.LocalPath));
    }

    [Fact]
    public async Task MovieDownloadsToCompletedAndMatchesTheStream()
    {
        var (session, movie) = await SignedInWithMovieAsync(203);
        Assert.Null(session.Downloads!.LocalFileUri(movie.Id));

        Start(session, movie);
        await TestEnv.WaitUntil(() => session.Downloads.Find(movie.Id)!.Status == DownloadStatus.Completed);

        var item = session.Downloads.Find(movie.Id)!;
        // TotalBytes equals the Content-Length the stub sends for a full request, which is the
        // size data.json gives stream 203. Progress then reads exactly 1.0.
        Assert.Equal(524288, item.TotalBytes);
        Assert.Equal(1.0, item.Progress);
        await AssertSameAsServedAsync(session, movie);
    }

    [Fact]
    public async Task PausedDownloadResumesFromThePartFileWithARange()
    {
        var (session, movie) = await SignedInWithMovieAsync(201);
        var downloads = session.Downloads!;
        var rangesBefore = TestEnv.Stub.RangeRequests;
        var pauses = 0;
        // The handler can fire many times, possibly off the test thread. Interlocked.Increment
        // lets only the first Downloading update with received bytes call Pause, so later events,
        // including those after Resume, leave the download alone.
        downloads.Changed += () =>
        {
            if (downloads.Find(movie.Id) is { Status: DownloadStatus.Downloading, ReceivedBytes: > 0 }
                && Interlocked.Increment(ref pauses) == 1)
                downloads.Pause(movie.Id);
        };

        Start(session, movie);
        await TestEnv.WaitUntil(() => downloads.Find(movie.Id)!.Status == DownloadStatus.Paused);
        var paused = downloads.Find(movie.Id)!;
        // Progress strictly between 0 and 1 shows the pause landed partway through, which the
        // stub's paced chunks make possible.
        Assert.InRange(paused.Progress, 0.0001, 0.99);
        // A paused download exposes no local file, so LocalFileUri stays null until the download
        // completes.
        Assert.Null(downloads.LocalFileUri(movie.Id));

        await Task.Delay(100);
        downloads.Resume(movie.Id);
        await TestEnv.WaitUntil(() => downloads.Find(movie.Id)!.Status == DownloadStatus.Completed);

        // Exactly one new ranged request is counted, the one Resume sends from the bytes already
        // received. The stub counts only requests whose Range has a start, so the plain fetch in
        // AssertSameAsServedAsync does not add to it.
        Assert.Equal(rangesBefore + 1, TestEnv.Stub.RangeRequests);
        await AssertSameAsServedAsync(session, movie);
    }

    [Fact]
    public async Task LogoutStopsARunningDownloadAndTheNextSignInResumesIt()
    {
        var (session, movie) = await SignedInWithMovieAsync(201);
        var dropped = session.Downloads!;
        var logouts = 0;
        // Same trigger as in the pause test, but it logs the whole session out in the middle of
        // the transfer instead of pausing one item.
        dropped.Changed += () =>
        {
            if (dropped.Find(movie.Id) is { Status: DownloadStatus.Downloading, ReceivedBytes: > 0 }
                && Interlocked.Increment(ref logouts) == 1)
                session.Logout();
        };

        Start(session, movie);
        await TestEnv.WaitUntil(() => logouts > 0);
        // The fixed wait gives the interrupted transfer time to settle. The assertion then
        // requires Paused, not Failed or Cancelled, after a logout.
        await Task.Delay(1000);
        Assert.Equal(DownloadStatus.Paused, dropped.Find(movie.Id)!.Status);

        var next = new AppSession();
        // A fresh session signs in through the login form with the same code and account. It finds
        // the item still Paused, and resuming it finishes with bytes equal to the served stream.
        await new LoginViewModel(next) { Code = TestEnv.Code, Username = TestEnv.User, Password = TestEnv.Pass }.SubmitAsync();
        Assert.Equal(DownloadStatus.Paused, next.Downloads!.Find(movie.Id)!.Status);
        next.Downloads.Resume(movie.Id);
        await TestEnv.WaitUntil(() => next.Downloads.Find(movie.Id)!.Status == DownloadStatus.Completed);
        await AssertSameAsServedAsync(next, movie);
    }

    [Fact]
    public async Task CancelDeleteFailureAndTheListAfterARestart()
    {
        var (session, movie) = await SignedInWithMovieAsync(203);
        var downloads = session.Downloads!;
        // Stream 999 matches no movie in data.json, so the stub answers 404 and the item should
        // end Failed. Episode 4101 of series 302 exists and should complete.
        var missing = new Channel { StreamId = 999, Kind = MediaKind.Movie, Name = "missing", ContainerExtension = "mp4" };
        var episode = new Channel { StreamId = 4101, Kind = MediaKind.Series, SeriesId = 302, Name = "Coral", ContainerExtension = "mp4" };

        Start(session, missing);
        Start(session, episode);
        Start(session, movie);
        // The movie is cancelled straight after enqueueing, while the other two keep running.
        downloads.Cancel(movie.Id);
        await TestEnv.WaitUntil(() => downloads.Find(missing.Id)!.Status == DownloadStatus.Failed
                                      && downloads.Find(episode.Id)!.Status == DownloadStatus.Completed);
        // The short wait lets any late status change of the cancelled item surface before checking
        // that it is still Cancelled.
        await Task.Delay(100);
        Assert.Equal(DownloadStatus.Cancelled, downloads.Find(movie.Id)!.Status);

        var next = new AppSession();
        await next.RestoreLastSessionAsync();
        // The restored list keeps enqueue order and each final status, including the Failed and
        // Cancelled entries.
        Assert.Equal(
            new[] { (missing.Id, DownloadStatus.Failed), (episode.Id, DownloadStatus.Completed), (movie.Id, DownloadStatus.Cancelled) },
            next.Downloads!.Items.Select(i => (i.Id, i.Status)));

        var file = next.Downloads.LocalFileUri(episode.Id)!.LocalPath;
        // Delete removes both the completed file on disk and the entry from the list.
        next.Downloads.Delete(episode.Id);
        Assert.False(File.Exists(file));
        Assert.Null(next.Downloads.Find(episode.Id));
    }
}
