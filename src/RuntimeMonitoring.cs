/*
 * Computes the per-frame pose of a snowman from a chain of snow balls and a gaze motion, and
 * defines the data shapes and error type for market requests. LiveSnowmanFrame.Project reads
 * positions and radii from the head ball and, if present, the second ball in Chain, then turns the
 * Motion gaze values into body and head angles, face lift, hat squash and nose shape. It writes
 * the head angle back onto the ball. Chain must be filled before Project is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DesktopFir
{
    internal sealed class LiveSnowmanFrame
    {
        internal readonly SnowmanGazeMotion Motion;
        internal Point Head;
        internal Point Lower;
        internal Point NoseBase;
        internal double BodyRadius;
        internal double HeadRadius;
        internal double BodyAngle;
        internal double HeadAngle;
        internal double FaceLift;
        internal double HatScaleY;
        internal double NoseScaleX;
        internal double NosePitch;
        internal double LandingRockAngle;
        internal Matrix HeadTransform;
        internal bool AnimationWasEnabled;
        internal readonly List<DesktopSnowWorld.Ball> Chain = new List<DesktopSnowWorld.Ball>();

        internal LiveSnowmanFrame(int id)
        {
            // The motion seed is derived from the frame id.
            Motion = new SnowmanGazeMotion(id * 7919);
        }

        internal void Project(DesktopSnowWorld.Ball head)
        {
            Head = head.RenderPosition
                ?? new Point(head.X, head.Y);
            HeadRadius = head.R;
            Lower = new Point(head.DecorationX, head.DecorationY);
            BodyRadius = head.DecorationR;
            // With one ball or none, the lower body comes from the head ball's decoration fields;
            // otherwise Chain[1] supplies it.
            if (Chain.Count > 1)
            {
                DesktopSnowWorld.Ball bottom = Chain[1];
                Lower = bottom.RenderPosition
                    ?? new Point(bottom.X, bottom.Y);
                BodyRadius = bottom.R;
            }
            // Body sway applies only to snowmen of three or more balls.
            BodyAngle = Chain.Count > 2
                ? Motion.GazeX * Motion.Reach * 2
                : 0;
            HeadAngle = Motion.GazeX * 8 * Motion.Attention
                + Motion.Tremor * 0.12;
            // far grows when gaze points up (negative GazeY) and near when it points down, both
            // scaled by attention; far raises the face and squashes the hat.
            double far = SnowmanGazeMotion.Smooth((-Motion.GazeY - 0.12) / 0.85)
                * Motion.Attention;
            double near = SnowmanGazeMotion.Smooth((Motion.GazeY - 0.1) / 0.85)
                * Motion.Attention;
            FaceLift = HeadRadius * (0.14 * far - 0.12 * near);
            HatScaleY = 1 - 0.18 * far;
            // Horizontal gaze foreshortens the oval; vertical gaze tilts it.
            NoseScaleX = 1 - Motion.Attention
                + Motion.Attention * Math.Sqrt(Math.Max(0, 1 - Motion.GazeX * Motion.GazeX));
            NosePitch = 12 * Motion.GazeY * Motion.Attention;
            NoseBase = new Point(
                Head.X + HeadRadius * 0.02,
                Head.Y + HeadRadius * 0.1 - FaceLift);
            HeadTransform = Matrix.Identity;
            // RotateAt takes degrees and pivots on the head centre.
            HeadTransform.RotateAt(HeadAngle, Head.X, Head.Y);
            head.RenderHeadAngle = HeadAngle;
        }
    }

    internal sealed class MarketAccountProfile
    {
        internal string Id;
        internal string Nickname;
        internal string Email;
        internal int TreesPublished;
        internal int HeartsReceived;
        internal bool CanChangeNickname;
    }

    internal sealed class MarketBlacklistEntry
    {
        internal string Id;
        internal string Title;
        internal string Author;
    }

    internal sealed class MarketBlacklistPage
    {
        internal readonly List<MarketBlacklistEntry> Items =
            new List<MarketBlacklistEntry>();
        internal string Next;
    }

    /// <summary>
    /// Deriving from IOException lets existing IOException handlers catch market failures;
    /// HttpStatus stays 0 when none is given.
    /// </summary>
    internal sealed class MarketServiceException : IOException
    {
        internal readonly string Code;
        internal readonly int HttpStatus;

        internal MarketServiceException(
            string code,
            int httpStatus = 0)
            : base("Market request failed: " + code)
        {
            Code = code;
            HttpStatus = httpStatus;
        }
    }
}
