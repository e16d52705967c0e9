/*
 * Finds supported USB evaluation boards among a set of device paths and keeps them in a cache
 * across calls. Each call filters the paths by vendor and product prefix, drops cached boards
 * whose path is no longer present, and creates boards for paths not yet cached. A new path can
 * yield several boards, one per VISA resource matching it, all sharing the same DevicePath. The
 * returned array is the whole cache, not only the boards created in this call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA
{
  public class Finder : IEvaluationBoardCommunication
  {
    /// <summary>
    /// Boards kept between calls; a board stays only while its DevicePath appears in the latest
    /// input.
    /// </summary>
    List<EvaluationBoard> PreviouslyFoundBoards = new List<EvaluationBoard>();

    #region IEvaluationBoardCommunication Members

    public EvalBoardReference[] AttachedBoards(string[] DevicePaths)
    {
      List<EvaluationBoard> boards = new List<EvaluationBoard>();

      try
      {
        List<string> AD_USB_DevicePaths = new List<string>();

        foreach (string path in DevicePaths)
        {
          // The prefix match is case-sensitive and passes only product IDs 7024 and 7029 under
          // vendor 0456.
          if (path.StartsWith("USB\\VID_0456&PID_7024\\") ||
              path.StartsWith("USB\\VID_0456&PID_7029\\"))
            AD_USB_DevicePaths.Add(path);
        }

        {
          // Stale boards are collected first and removed afterwards, because removing from a list
          // while enumerating it throws.
          List<EvaluationBoard> boards_to_remove = new List<EvaluationBoard>();
          foreach (EvaluationBoard prev_board in PreviouslyFoundBoards)
          {
            bool found = false;
            foreach (string path in AD_USB_DevicePaths)
            {
              if (prev_board.DevicePath == path)
              {
                found = true;
                break;
              }
            }

            if (!found)
              boards_to_remove.Add(prev_board);
          }

          foreach (EvaluationBoard prev_board in boards_to_remove)
          {
            PreviouslyFoundBoards.Remove(prev_board);
          }
        }

        foreach (string path in AD_USB_DevicePaths)
        {
          bool found = false;
          foreach (EvaluationBoard prev_board in PreviouslyFoundBoards)
          {
            if (prev_board.DevicePath == path)
            {
              found = true;
              break;
            }
          }

          if (!found)
          {


            try
            {
              int count = 0;
              // The first construction reports how many VISA resources match, and the loop builds
              // the rest by index; a constructor exception leaves the boards added so far in the
              // cache.
              EvaluationBoard board = new EvaluationBoard(path, 0, out count);
              boards.Add(board);
              PreviouslyFoundBoards.Add(board);
              for (int index = 1; index < count; index++)
              {
                board = new EvaluationBoard(path, index, out count);
                boards.Add(board);
                PreviouslyFoundBoards.Add(board);
              }
            }
            catch (Exception ex)
            {
              throw;
            }
          }
        }
      }
      catch (ArgumentException ex)
      {
        throw;
      }

      return PreviouslyFoundBoards.ToArray();
    }

    public string FriendlyName
    {
      get { return "NI-VISA USB-Connected Evaluation Boards"; }
    }

    public string Version
    {
      get {
        // Reports the version of the assembly that contains this class.
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
    }

    #endregion
    public override string ToString()
    {
      return base.ToString() + " " + Version;
    }
  }
}
