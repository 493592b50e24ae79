// Stand-in for the host editor's API: the project model that the panels add events, effects and
// media to. It keeps plain state; the host's own windows and undo are not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScriptPortal.Vegas
{
    public enum MediaType
    {
        Video
    }

    public class Timecode
    {
        public TimeSpan Time { get; }

        /// <summary>
        /// Reads "hh:mm:ss.fff".
        /// </summary>
        public Timecode(string time)
        {
            Time = TimeSpan.ParseExact(time, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
        }
    }

    public class Project
    {
        public List<Track> Tracks { get; } = new List<Track>();

        /// <summary>
        /// The names of the media in the project.
        /// </summary>
        public List<string> MediaPool { get; } = new List<string>();

        public Track AddVideoTrack()
        {
            Track track = new Track(MediaType.Video);
            Tracks.Add(track);
            return track;
        }
    }

    public class Track
    {
        public MediaType MediaType { get; }

        public bool Selected { get; set; }

        public List<VideoEvent> Events { get; } = new List<VideoEvent>();

        public Track(MediaType mediaType)
        {
            MediaType = mediaType;
        }
    }

    public class VideoEvent
    {
        public Timecode Start { get; }

        public Timecode Length { get; }

        public bool Selected { get; set; }

        public Effects Effects { get; } = new Effects();

        public List<Take> Takes { get; } = new List<Take>();

        public VideoEvent(Timecode start, Timecode length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// Stands for the host's effect window; there is none here.
        /// </summary>
        public void OpenVideoEffectUI()
        {
        }

        /// <summary>
        /// Stands for the host's generator window; there is none here.
        /// </summary>
        public void OpenMediaGeneratorUI()
        {
        }
    }

    public class Effects : List<Effect>
    {
        public Effect AddEffect(PlugInNode plugIn)
        {
            Effect effect = new Effect(plugIn);
            Add(effect);
            return effect;
        }
    }

    public class Effect
    {
        public PlugInNode PlugIn { get; }

        public List<EffectPreset> Presets
        {
            get { return PlugIn.Presets; }
        }

        /// <summary>
        /// The name of the preset applied.
        /// </summary>
        public string Preset { get; set; }

        public Effect(PlugInNode plugIn)
        {
            PlugIn = plugIn;
        }
    }

    public class MediaStream
    {
        public Media Media { get; }

        public MediaStream(Media media)
        {
            Media = media;
        }
    }

    public class Media
    {
        public PlugInNode Generator { get; }

        public string PresetName { get; }

        public List<MediaStream> Streams { get; } = new List<MediaStream>();

        /// <summary>
        /// Generated media: one video stream made by the generator with the named preset.
        /// </summary>
        public Media(PlugInNode generator, string presetName)
        {
            Generator = generator;
            PresetName = presetName;
            Streams.Add(new MediaStream(this));
        }
    }

    public class Take
    {
        public MediaStream MediaStream { get; }

        public Take(MediaStream mediaStream)
        {
            MediaStream = mediaStream;
        }
    }

    /// <summary>
    /// Stands for the host's undo entry; it records nothing.
    /// </summary>
    public class UndoBlock : IDisposable
    {
        public UndoBlock(Project project, string name)
        {
        }

        public void Dispose()
        {
        }
    }
}
