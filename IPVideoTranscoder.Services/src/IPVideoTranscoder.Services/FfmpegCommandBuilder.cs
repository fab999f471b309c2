/*
 * Turns one transcode channel into a single FFmpeg argument string made of global flags, input
 * options chosen by the resolved input type, stream mapping, video and audio encode or copy
 * options, and output muxer and destination options. Each public Build variant calls BuildCore
 * with a different mix of output, input and muxrate overrides. Before any options are written,
 * BuildCore coerces the video and audio codecs to what the transport allows and settles the
 * encoder hardware. The MPEG-TS rate from CalculateOutputMuxrateKbps is used in three places: it
 * decides input read pacing, sets -muxrate, and sets the UDP destination's bitrate and burst
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;
namespace IPVideoTranscoder.Services;
/// <summary>
/// Keeps no state; every method works only from the channel, the capabilities and the overrides it
/// is given, so one instance can build commands for many channels.
/// </summary>
public sealed class FfmpegCommandBuilder:IFfmpegCommandBuilder
{
 /// <summary>Build an FFmpeg invocation, optionally overriding the
 /// hardware used for the video encoder.</summary>
 public string Build(TranscodeChannel c,HardwareCapabilities hardware,
                     HardwareAcceleration? encoderOverride=null)
   =>BuildCore(c,hardware,encoderOverride,null);

 // Build with a local destination that replaces the channel's own
 // destination (the loopback leg of the paced UDP path), with an
 // optional -muxrate override and input override.
 public string BuildForPacedUdp(TranscodeChannel c,
                     HardwareCapabilities hardware,
                     HardwareAcceleration? encoderOverride,
                     string localTcpDestination,
                     int? muxrateOverrideKbps=null,
                     string inputOverride=null)
   =>BuildCore(c,hardware,encoderOverride,outputOverride:localTcpDestination,
               muxrateOverrideKbps:muxrateOverrideKbps,inputOverride:inputOverride);

 // Build reading the source from an overridden input URL.
 public string BuildWithInput(TranscodeChannel c,HardwareCapabilities hardware,
                     HardwareAcceleration? encoderOverride,
                     string inputOverride,int? muxrateOverrideKbps=null)
   =>BuildCore(c,hardware,encoderOverride,null,inputOverride:inputOverride,
               muxrateOverrideKbps:muxrateOverrideKbps);

 // Build with an explicit -muxrate override (kbps).
 internal string BuildWithMuxrate(TranscodeChannel c,HardwareCapabilities hardware,
                     HardwareAcceleration? encoderOverride,int muxrateKbps)
   =>BuildCore(c,hardware,encoderOverride,null,muxrateOverrideKbps:muxrateKbps);

 /// <summary>
 /// Appends in FFmpeg's required order: global flags, then input options and -i, then stream maps
 /// and codecs, then output options and the destination last. Options placed after -i apply to the
 /// output, so moving an append across AppendInput changes its meaning.
 /// </summary>
 private string BuildCore(TranscodeChannel c,HardwareCapabilities hardware,
                     HardwareAcceleration? encoderOverride,
                     string outputOverride,int? muxrateOverrideKbps=null,
                     string inputOverride=null)
 {
  // Uses the same 500–200000 kbps range as the configured passthrough rate, so an override cannot
  // go past what a configured value may be.
  if(muxrateOverrideKbps is int rawRate&&
     (rawRate<500||rawRate>200000))throw new ArgumentOutOfRangeException(nameof(muxrateOverrideKbps));
  // Copy mode needs enabled video whose effective codec is PassThrough; disabled video takes the
  // encode branch, where AppendVideo writes -vn.
  var video=EffectiveVideo(c);var audio=EffectiveAudio(c);bool copy=video.Enabled&&video.Codec==VideoCodec.PassThrough;
  // An explicit encoder override skips the Auto and availability resolution completely, so the
  // caller must pass hardware that is actually present.
  var hw=encoderOverride??ResolveEffectiveHardware(c.Video.HardwareAcceleration,hardware);var sb=new StringBuilder("-hide_banner -loglevel repeat+warning -nostats -progress pipe:1 -nostdin -y -stats_period 1 ");
  // discardcorrupt drops damaged access units at the source instead of
  // propagating "h264 concealing errors" through the entire decode chain.
  sb.Append("-fflags +genpts+discardcorrupt ");
  // GPU decode (D3D11VA) for this acceleration mode; not for copied video or MPEG-2 encodes.
  if(!copy&&video.Enabled&&video.Codec!=VideoCodec.Mpeg2&&hw==HardwareAcceleration.D3D11Va)sb.Append("-hwaccel d3d11va ");
  // A non-null output override marks the paced loopback leg; AppendInput then leaves read pacing
  // to that external pacer.
  AppendInput(sb,c,copy,outputOverride!=null,inputOverride);
  // Map the first video and the first audio stream; drop subtitles and data.
  sb.Append("-map 0:v:0? -map 0:a:0? -sn -dn ");
  if(copy){
   if(video.Enabled)sb.Append("-c:v copy ");else sb.Append("-vn ");
   // When video is copy, apply configured audio codec. If audio is also
   // copy (the default), use -c:a copy. If the user changed the audio codec,
   // that setting applies — enabling audio-only transcoding while copying video.
   AppendAudio(sb,audio);
  } else {
   // True only for network transports; HLS and MP4 file outputs keep the configured GOP and get no
   // low-delay tuning.
   AppendVideo(sb,video,hw,
    c.OutputType is OutputType.Rtmp or OutputType.Rtsp or OutputType.Udp or OutputType.Srt
     or OutputType.Rist or OutputType.Ndi or OutputType.WebRtc);
   AppendAudio(sb,audio);
  }
  AppendOutput(sb,c,copy,outputOverride,muxrateOverrideKbps);
  return sb.ToString();
 }

 /// <summary>
 /// Returns the channel's own object when audio is disabled or the codec is already allowed, and
 /// otherwise returns a new copy with the coerced codec. For Opus, a sample rate outside 8/16/24/48
 /// kHz becomes 48000 and channels are clamped to 1–2, so AAC at 44100 Hz with 6 channels becomes
 /// Opus at 48000 Hz in stereo.
 /// </summary>
 private static AudioOptions EffectiveAudio(TranscodeChannel c)
 {
  if(!c.Audio.Enabled)return c.Audio;
  var allowed=TransportCodecConstraints.AudioFor(c.OutputType,c.InputType);
  var coerced=TransportCodecConstraints.Coerce(c.Audio.Codec,allowed);
  if(coerced==c.Audio.Codec)return c.Audio;
  return new AudioOptions{
   Enabled=c.Audio.Enabled,
   Codec=coerced,
   SampleRate=coerced==AudioCodec.Opus?
    (c.Audio.SampleRate is 8000 or 16000 or 24000 or 48000 ? c.Audio.SampleRate : 48000):
    c.Audio.SampleRate,
   BitrateKbps=c.Audio.BitrateKbps,
   Channels=coerced==AudioCodec.Opus? Math.Clamp(c.Audio.Channels,1,2):
    c.Audio.Channels
  };
 }

 /// <summary>
 /// Works like EffectiveAudio but changes only the codec; every other video field is copied
 /// unchanged into the new object.
 /// </summary>
 private static VideoOptions EffectiveVideo(TranscodeChannel c)
 {
  if(!c.Video.Enabled)return c.Video;
  var allowed=TransportCodecConstraints.VideoFor(c.OutputType,c.InputType);
  var coerced=TransportCodecConstraints.Coerce(c.Video.Codec,allowed);
  if(coerced==c.Video.Codec)return c.Video;
  return new VideoOptions{
   Enabled=c.Video.Enabled,
   Codec=coerced,
   HardwareAcceleration=c.Video.HardwareAcceleration,
   BitrateKbps=c.Video.BitrateKbps,
   Fps=c.Video.Fps,
   Width=c.Video.Width,
   Height=c.Video.Height,
   Gop=c.Video.Gop,
   Deinterlace=c.Video.Deinterlace,
   Preset=c.Video.Preset,
   Profile=c.Video.Profile,
   Quality=c.Video.Quality,
   ConstantBitrate=c.Video.ConstantBitrate,
   PassThroughMuxrateKbps=c.Video.PassThroughMuxrateKbps
  };
 }

 /// <summary>
 /// The passThrough flag is not read here; managedPacing turns off every -readrate this method
 /// would add.
 /// </summary>
 private static void AppendInput(StringBuilder sb,TranscodeChannel c,bool passThrough,
                                 bool managedPacing,string inputOverride)
 {
  var type=InputTypeResolver.Resolve(c.InputType,c.SourceUrl);
  // Forces RTSP over TCP with a 10 s socket timeout (microseconds); these flags land before -i, so
  // they apply to the input.
  if(type==InputType.Rtsp)sb.Append("-rtsp_transport tcp -timeout 10000000 ");
  if(type==InputType.Ndi){
   sb.Append("-f libndi_newtek -i ").Append(Quote(c.SourceUrl)).Append(' ');
   return;
  }
  if(type==InputType.Webcam){
   sb.Append("-f dshow -i video=").Append(Quote(c.SourceUrl)).Append(' ');
   return;
  }
  if(type==InputType.ScreenCapture){
   sb.Append("-f gdigrab -framerate ").Append(c.Video.Fps).Append(" -i desktop ");
   return;
  }
  // The NDI, webcam and screen-capture branches above return early, so only these network types
  // and the fallback reach the shared -i at the end.
  if(type is InputType.Rtsp or InputType.Rtmp or InputType.Srt or InputType.Http or
     InputType.Hls or InputType.Udp){
   if(type is InputType.Http or InputType.Hls)
   {
    // HTTP sources carry a read timeout and reconnect on network and 5xx errors.
    sb.Append("-rw_timeout 15000000 ");  // (us) 15 s
    sb.Append("-reconnect 1 -reconnect_on_network_error 1 ");
    sb.Append("-reconnect_on_http_error 5xx ");
    sb.Append("-reconnect_delay_max 5 -reconnect_delay_total_max 300 ");
    // An HLS-resolved source carries the HTTP options above plus the playlist options; a plain
    // HTTP source instead gets reconnect-at-EOF for streamed bodies.
    if(IsHlsSource(c))
    {
     sb.Append("-http_persistent 0 -seg_max_retry 3 ");
     if(c.OutputType is OutputType.Udp or OutputType.Srt or OutputType.MpegTs or OutputType.Rist)
     {
      // Live relay normally starts two segments before the live edge; an overridden input is read
      // from its first segment.
      sb.Append(inputOverride==null?"-live_start_index -2 ":"-live_start_index 0 ");
      // MPEG-TS CBR output reads at exactly 1x; otherwise catch-up recovery is allowed.
      if(!managedPacing)sb.Append(CalculateOutputMuxrateKbps(c)>0?"-readrate 1 ":"-readrate 1 -readrate_catchup 1.1 ");
     }
     else sb.Append("-live_start_index -1 ");
    } else sb.Append("-reconnect_at_eof 1 -reconnect_streamed 1 ");
    sb.Append("-thread_queue_size 1024 ");
   }
   // A live RTMP source carries no open/read timeout.
   else if(type==InputType.Rtmp)sb.Append("-rtmp_buffer 6000 -thread_queue_size 1024 ");
   else if(type is InputType.Rtsp or InputType.Srt or InputType.Udp)
   {
    sb.Append("-thread_queue_size 1024 ");
    if(type==InputType.Rtsp)sb.Append("-rw_timeout 15000000 ");
   }
  }
  // WebRTC sources are read through their RTSP gateway form; every other source URL is normalised
  // first.
  var src=type==InputType.WebRtc? WebRtcGatewayUrl.ToRtsp(c.SourceUrl):
   InputTypeResolver.NormalizeSourceUrl(c.SourceUrl);
  // The override replaces only the URL; options chosen above from the original input type still
  // apply to it.
  src=inputOverride??src;
  // Local files are read as fast as possible unless throttled, so UDP, SRT and RIST outputs pace
  // them to real time to avoid bursting the network.
  var file=!managedPacing&&type==InputType.LocalFile;
  var fileUdpPacing=file&&(IsUdpOutput(c)||c.OutputType is OutputType.Srt or OutputType.Rist);
  if(fileUdpPacing)sb.Append("-readrate 1 ");
  // Plain HTTP (not HLS) is paced only when the TS output is CBR, which matches the HLS rule
  // above.
  var httpPacing=!managedPacing&&type==InputType.Http&&
   c.OutputType is OutputType.Udp or OutputType.Srt or OutputType.MpegTs or OutputType.Rist;
  if(httpPacing&&CalculateOutputMuxrateKbps(c)>0)sb.Append("-readrate 1 ");
  if(type==InputType.WebRtc)sb.Append("-rtsp_transport tcp -timeout 10000000 ");
  sb.Append("-i ").Append(Quote(src)).Append(' ');
 }

 /// <summary>
 /// lowLatency shortens the GOP and adds encoder-specific low-delay flags; the hardware value
 /// chooses the encoder name and the form of the preset.
 /// </summary>
 private static void AppendVideo(StringBuilder sb,VideoOptions v,HardwareAcceleration hardware,bool lowLatency)
 {
  if(!v.Enabled){sb.Append("-vn ");return;}
  // MPEG-2 is always encoded on the CPU with mpeg2video.
  if(v.Codec==VideoCodec.Mpeg2)hardware=HardwareAcceleration.None;
  string enc;
  switch(v.Codec)
  {
   case VideoCodec.H264:enc=hardware switch{HardwareAcceleration.NvidiaNvenc=>"h264_nvenc",HardwareAcceleration.IntelQuickSync=>"h264_qsv",HardwareAcceleration.AmdAmf=>"h264_amf",_=>"libx264"};break;
   case VideoCodec.H265:enc=hardware switch{HardwareAcceleration.NvidiaNvenc=>"hevc_nvenc",HardwareAcceleration.IntelQuickSync=>"hevc_qsv",HardwareAcceleration.AmdAmf=>"hevc_amf",_=>"libx265"};break;
   case VideoCodec.Av1:enc=hardware switch{HardwareAcceleration.NvidiaNvenc=>"av1_nvenc",HardwareAcceleration.IntelQuickSync=>"av1_qsv",HardwareAcceleration.AmdAmf=>"av1_amf",_=>"libsvtav1"};break;
   case VideoCodec.Mpeg2:enc="mpeg2video";break;
   // Any codec not listed above falls back to software AV1.
   default:enc="libsvtav1";break;
  }
  // Caps the GOP at one second of frames for live outputs: Gop 50 at 25 fps gives 25, and fps 0
  // gives a GOP of 1.
  int gop=lowLatency?Math.Min(v.Gop,Math.Max(1,v.Fps)):v.Gop;
  // Sets -b:v, -minrate and -maxrate to the same value for constant bitrate, with a buffer twice
  // the rate but at least 1000k (3000k gives 6000k, 400k gives 1000k); deinterlacing runs before
  // scaling and frame-rate conversion.
  sb.Append("-c:v ").Append(enc).Append(" -b:v ").Append(v.BitrateKbps).Append('k').Append(" -minrate ").Append(v.BitrateKbps).Append('k').Append(" -maxrate ").Append(v.BitrateKbps).Append('k').Append(" -bufsize ").Append(Math.Max(1000,v.BitrateKbps*2)).Append('k').Append(" -g ").Append(gop).Append(" -vf ").Append(v.Deinterlace?"yadif=mode=send_frame:parity=auto:deint=interlaced,":"").Append("scale=").Append(v.Width).Append(':').Append(v.Height).Append(",fps=").Append(v.Fps).Append(" -fps_mode:v passthrough ");
  // B-frames disabled for H.264/H.265/MPEG-2; low-latency outputs also get
  // encoder-specific low-delay options.
  if(v.Codec is VideoCodec.H264 or VideoCodec.H265 or VideoCodec.Mpeg2)sb.Append("-bf 0");
  // The flags below start with a space because "-bf 0" has no trailing one; AV1 writes neither and
  // depends on the preceding trailing space from the filter options.
  if(lowLatency)
   if(hardware==HardwareAcceleration.IntelQuickSync)sb.Append(" -async_depth 1 -low_delay_brc 1");
   else if(hardware==HardwareAcceleration.NvidiaNvenc)
    sb.Append(" -tune ll -delay 0");
   else if(hardware==HardwareAcceleration.AmdAmf)sb.Append(" -usage lowlatency");
   else if((hardware==HardwareAcceleration.None||hardware==HardwareAcceleration.D3D11Va)
           &&v.Codec is VideoCodec.H264 or VideoCodec.H265)sb.Append(" -tune zerolatency");
  // AppendPreset and the profile step each end with a space, so AppendAudio's text can follow
  // directly.
  AppendPreset(sb,v.Preset,hardware,v.Codec);
  var profile=NormalizeProfile(v);
  if(!string.IsNullOrWhiteSpace(profile))sb.Append(" -profile:v ").Append(profile).Append(' ');
 }

 private static void AppendAudio(StringBuilder sb,AudioOptions a)
 {
  if(!a.Enabled){sb.Append("-an ");return;}
  if(a.Codec==AudioCodec.PassThrough){sb.Append("-c:a copy ");return;}
  // Codecs not listed here are encoded as AAC.
  string c=a.Codec switch{AudioCodec.Aac=>"aac",AudioCodec.Mp3=>"libmp3lame",AudioCodec.Mp2=>"mp2",AudioCodec.Opus=>"libopus",_=>"aac"};
  var sampleRate=NormalizeAudioSampleRate(a.Codec,a.SampleRate);
  var bitrateKbps=NormalizeAudioBitrate(a.Codec,a.BitrateKbps);
  // aresample with async=1 stretches or pads audio to match its timestamps, which keeps sound in
  // sync after source gaps.
  sb.Append("-c:a ").Append(c).Append(" -af aresample=async=1 -ar ").Append(sampleRate).Append(" -b:a ").Append(bitrateKbps).Append("k -ac ").Append(a.Channels).Append(' ');
 }

 /// <summary>
 /// MP2 supports only 32, 44.1 and 48 kHz here; any other rate becomes 48000, and all other codecs
 /// keep the configured rate.
 /// </summary>
 private static int NormalizeAudioSampleRate(AudioCodec codec,int sampleRate)=>
  codec==AudioCodec.Mp2 && sampleRate is not (32000 or 44100 or 48000)?48000:sampleRate;

 /// <summary>
 /// For MP2, snaps the bitrate to the nearest listed rate, and on a tie the strict comparison keeps
 /// the lower one: 100 gives 96, 104 is 8 away from both 96 and 112 and gives 96, and 500 gives
 /// 384.
 /// </summary>
 private static int NormalizeAudioBitrate(AudioCodec codec,int bitrateKbps)
 {
  if(codec!=AudioCodec.Mp2)return bitrateKbps;
  ReadOnlySpan<int> valid=[64,96,112,128,160,192,224,256,320,384];
  var result=valid[0];var distance=Math.Abs(result-bitrateKbps);
  for(int i=1;i<valid.Length;i++)
  {
   var candidate=Math.Abs(valid[i]-bitrateKbps);
   if(candidate<distance){result=valid[i];distance=candidate;}
  }
  return result;
 }

  /// <summary>
  /// Writes muxer options, then "-f format destination" as the final arguments of the command.
  /// </summary>
  private static void AppendOutput(StringBuilder sb,TranscodeChannel c,bool passThrough,string outputOverride,
                                   int? muxrateOverrideKbps)
  {
  string format=c.OutputType switch{OutputType.Rtmp=>"flv",OutputType.Rtsp=>"rtsp",OutputType.Udp=>"mpegts",OutputType.Srt=>"mpegts",OutputType.Rist=>"mpegts",OutputType.Hls=>"hls",OutputType.MpegTs=>"mpegts",OutputType.Ndi=>"libndi_newtek",OutputType.WebRtc=>"rtsp",_=>"mp4"};
  if(c.OutputType==OutputType.Hls)
  {
   // HLS output with -hls_flags delete_segments+append_list for
   // continuous live relay; -hls_time limits live-window size.
   sb.Append("-hls_time 4 -hls_list_size 6 -hls_flags delete_segments+append_list ");
  }
  // RTSP and WebRTC gateway outputs are pushed over interleaved TCP.
  if(c.OutputType==OutputType.Rtsp||c.OutputType==OutputType.WebRtc)sb.Append("-rtsp_transport tcp ");
  if(c.OutputType==OutputType.Mp4)
   // A file source gets a normal faststart MP4; live sources a fragmented one.
   sb.Append(c.InputType==InputType.LocalFile?
             "-movflags +faststart ":"-movflags +frag_keyframe+empty_moov+default_base_moof ");
  // An explicit muxrate override replaces the calculated transport rate.
  int transportMuxrate=muxrateOverrideKbps??CalculateOutputMuxrateKbps(c);
  if(c.OutputType is OutputType.Udp or OutputType.Srt or OutputType.MpegTs or OutputType.Rist)
  {
   sb.Append("-mpegts_flags +resend_headers+initial_discontinuity ");
   // In passthrough, a rate of 0 leaves the TS variable-rate, so -muxrate is left out and packets
   // are flushed only for a CBR UDP output.
   if(passThrough)
   {
    if(transportMuxrate>0)sb.Append("-muxrate ").Append(transportMuxrate).Append("k ");
    sb.Append("-pcr_period 20 -muxdelay 0.7 -muxpreload 0.5 ");
    sb.Append(IsUdpOutput(c) && transportMuxrate>0
       ? "-flush_packets 1 "
       : "-flush_packets 0 ");
    sb.Append("-avoid_negative_ts make_zero -max_interleave_delta 1000000 ");
    sb.Append("-max_muxing_queue_size 4096 ");
   }
   else
   {
    // On the encode path the calculated rate is always at least 800 kbps (300 base plus 500
    // headroom), so -muxrate is always written here.
    sb.Append("-muxrate ").Append(transportMuxrate).Append("k ");
    sb.Append("-pcr_period 20 -muxdelay 0.7 -muxpreload 0.5 ");
    sb.Append(c.OutputType==OutputType.Udp?
       "-flush_packets 1 ":
      "-flush_packets 0 ");
    sb.Append("-avoid_negative_ts make_zero -max_interleave_delta 1000000 ");
   }
  }
  // An override wins outright; otherwise HLS writes to a local playlist path, WebRTC pushes to the
  // gateway's RTSP URL, and other outputs go through UDP normalisation.
  var destination=outputOverride??(c.OutputType==OutputType.Hls?HlsOutputPaths.GetLocalPlaylistPath(c.DestinationUrl,null):
    c.OutputType==OutputType.WebRtc?WebRtcGatewayUrl.ToRtsp(c.DestinationUrl):NormalizeDestination(c,transportMuxrate));
  sb.Append("-f ").Append(format).Append(' ').Append(Quote(destination));
 }

 /// <summary>The effective video encoder hardware for a channel after
 /// resolving Auto and availability.</summary>
 public static HardwareAcceleration ResolveEffectiveHardware(
  HardwareAcceleration requested,HardwareCapabilities h)
  {
   // Auto takes the recommended hardware; a requested NVENC, QSV or AMF that is not available also
   // falls back to it, while None, D3D11VA and other values pass through unchanged.
   if(requested==HardwareAcceleration.Auto)return h.Recommended;
   bool available=requested switch{
    HardwareAcceleration.NvidiaNvenc=>h.Nvidia,
    HardwareAcceleration.IntelQuickSync=>h.Intel,
    HardwareAcceleration.AmdAmf=>h.Amd,
    _=>true};
   return available? requested:h.Recommended;
  }

 /// <summary>
 /// Maps libx264-style preset names onto each encoder's own vocabulary, with "medium" when nothing
 /// is set.
 /// </summary>
 private static void AppendPreset(StringBuilder sb,string requested,HardwareAcceleration hardware,VideoCodec codec)
 {
  // MPEG-2 ignores the preset
  if(codec==VideoCodec.Mpeg2)return;
  var preset=string.IsNullOrWhiteSpace(requested)?"medium":requested.Trim().ToLowerInvariant();
  if(hardware==HardwareAcceleration.NvidiaNvenc)
  {
   // NVENC uses p1 (fastest) to p7 (slowest); unknown names become p5, the medium equivalent.
   preset=preset switch{"ultrafast"=>"p1","superfast"=>"p2","veryfast"=>"p3","faster" or "fast"=>"p4","medium"=>"p5","slow"=>"p6","veryslow" or "slower"=>"p7",_=>"p5"};
   sb.Append(" -preset ").Append(preset).Append(' ');return;
  }
  if(hardware==HardwareAcceleration.IntelQuickSync)
  {
   // QSV has no ultrafast or superfast, so both become veryfast; other names pass through
   // unchanged.
   preset=preset is "ultrafast" or "superfast"?"veryfast":preset;
   sb.Append(" -preset ").Append(preset).Append(' ');return;
  }
  if(hardware==HardwareAcceleration.AmdAmf)
  {
   // AMF has no `-preset p1..p7`; libx264 preset names are mapped
   // to `-quality speed|balanced|quality`.
   var quality=preset switch{
    "ultrafast" or "superfast" or "veryfast" or "faster"=>"speed",
    "veryslow" or "slower" or "slow"=>"quality",
    _=>"balanced"};
   sb.Append(" -quality ").Append(quality).Append(' ');return;
  }
  // SVT-AV1 takes a numeric preset from 0 to 13.
  if(codec==VideoCodec.Av1){var svtPreset=preset switch{"ultrafast"=>13,"superfast"=>12,"veryfast"=>11,"faster"=>10,"fast"=>9,"medium"=>8,"slow"=>6,"slower"=>4,"veryslow"=>2,_=>int.TryParse(preset,out var n)?Math.Clamp(n,0,13):8};sb.Append(" -preset ").Append(svtPreset).Append(' ');return;}
  // libx264, libx265 and other software encoders get the trimmed, lower-cased name as given.
  sb.Append(" -preset ").Append(preset).Append(' ');
 }

 private static string NormalizeProfile(VideoOptions video)
 {
  // An unknown profile becomes the codec's default (high for H.264, main for H.265 and MPEG-2);
  // AV1 and other codecs get no -profile:v.
  var profile=video.Profile.Trim().ToLowerInvariant();
  return video.Codec switch
  {
   VideoCodec.H264=>profile is "baseline" or "main" or "high" or "high10"?profile:"high",
   VideoCodec.H265=>profile is "main" or "main10" or "rext"?profile:"main",
   VideoCodec.Av1=>"",
   VideoCodec.Mpeg2=>profile is "simple" or "main" or "422"?profile:"main",
   _=>""
  };
 }

 /// <summary>CBR muxrate for MPEG-TS transport outputs: the transport rate
 /// plus 15 % headroom, at least 500 kbps. Passthrough video uses the
 /// passthrough CBR rate when constant bitrate is requested, else 0.</summary>
 public static int CalculateOutputMuxrateKbps(TranscodeChannel channel)
 {
  // Non-TS outputs have no muxrate, and 0 is read as "no CBR" both here and in input pacing.
  if(channel.OutputType is not(OutputType.Udp or OutputType.Srt or OutputType.MpegTs or OutputType.Rist))return 0;
  var video=EffectiveVideo(channel);
  if(video.Enabled&&video.Codec==VideoCodec.PassThrough)
  {
   if(!video.ConstantBitrate)return 0;
   return CalculatePassThroughMuxrateKbps(channel);
  }
  var transportRate=CalculateTransportRateKbps(channel);
  // Example: 4000k video and 128k audio give a transport rate of 4500, and headroom of max(500,
  // 675) makes 5175 kbps.
  return transportRate+Math.Max(500,(int)Math.Ceiling(transportRate*0.15));
 }

 private static int CalculateTransportRateKbps(TranscodeChannel channel)
 {
  int video=channel.Video.Enabled?channel.Video.BitrateKbps:0;
  int audio=channel.Audio.Enabled?channel.Audio.BitrateKbps:0;
  // Adds 8% to the video and audio bitrates and rounds up to a whole 100 kbps, with 300 as the
  // minimum: 4128 × 1.08 = 4458.24, which rounds up to 4500.
  return Math.Max(300,(int)Math.Ceiling((video+audio)*1.08/100d)*100);
 }

 /// <summary>
 /// A configured value of 0 means automatic; a nonzero value must be 500–200000 and must cover the
 /// known source rate plus overhead, or an exception is thrown.
 /// </summary>
 public static int CalculatePassThroughMuxrateKbps(TranscodeChannel channel)
 {
  int configured=channel.Video.PassThroughMuxrateKbps;
  if(configured!=0 && (configured<500 || configured>200000))throw new InvalidOperationException("Passthrough TS CBR must be 500–200000 kbps, or 0 for automatic.");
  double inputRate=channel.InputBitrateKbps;
  bool rateKnown=double.IsFinite(inputRate)&&inputRate>=100;
  // Only re-encoded audio adds overhead, rounded up to 100 kbps (128 gives 200); copied audio is
  // assumed to be inside the source rate.
  int audioOverhead=channel.Audio.Enabled&&channel.Audio.Codec!=AudioCodec.PassThrough?Math.Max(0,(int)Math.Ceiling(channel.Audio.BitrateKbps/100d)*100):0;
  if(configured>0)
  {
   // With an 8000k source and 200k of audio overhead, the minimum is 8000 × 1.08 + 200 = 8840, so
   // a configured 8500 throws.
   if(rateKnown&&configured<inputRate*1.08+audioOverhead)throw new InvalidOperationException($"Passthrough TS CBR {configured} kbps is below the known source plus transport overhead. Raise the TS CBR rate or re-encode the source.");
   return configured;
  }
  // Probe metadata may omit the source rate.
  if(!rateKnown)return 0;
  // Automatic mode adds 20% to the source rate, rounds up to 100 kbps and adds audio: 8000k source
  // with AAC 128 gives 9600 + 200 = 9800.
  double rated=Math.Ceiling(inputRate*1.20/100d)*100d+audioOverhead;
  if(rated>200000)throw new InvalidOperationException("Automatic passthrough TS CBR exceeds 200000 kbps; check the source bandwidth metadata.");
  return Math.Max(500,(int)rated);
 }

 public static bool IsHlsSource(TranscodeChannel channel)=>InputTypeResolver.Resolve(channel.InputType,channel.SourceUrl)==InputType.Hls;

 /// <summary>True for the MPEG-TS-over-UDP output, or a generic MPEG-TS
 /// output whose destination is a udp:// URL.</summary>
 public static bool IsUdpOutput(TranscodeChannel channel)=>
  channel.OutputType==OutputType.Udp||
  (channel.OutputType==OutputType.MpegTs&&
   channel.DestinationUrl.Trim().StartsWith("udp://",StringComparison.OrdinalIgnoreCase));

 /// <summary>Normalises a UDP destination for FFmpeg: packet and buffer sizes,
 /// CBR pacing parameters when a rate is given, a multicast TTL and the
 /// local interface address.</summary>
 private static string NormalizeDestination(TranscodeChannel channel,int pacedRateKbps)
 {
  // Non-UDP destinations are returned unchanged; a UDP URL the parser cannot read only loses its
  // '@' bind marker.
  var destination=channel.DestinationUrl;
  if(!IsUdpOutput(channel))return destination;
  if(!UdpDestinationUrl.TryParse(destination,out var address,
     out var interfaceAddress,out var query))
  {
   // Drop the '@' bind marker, which FFmpeg does not accept for output.
   if(destination.StartsWith("udp://@",StringComparison.OrdinalIgnoreCase))
    destination="udp://"+destination.Substring("udp://@".Length);
   return destination;
  }
  var parameters=new Dictionary<string,string>(
   StringComparer.OrdinalIgnoreCase);
  // Query keys are compared case-insensitively, so a later key that differs only in case replaces
  // an earlier one.
  foreach(var parameter in query)parameters[parameter.Key]=parameter.Value;
  // Defaults to 1316-byte packets (seven 188-byte TS packets) and a 4 MiB socket buffer unless the
  // URL sets them.
  parameters["pkt_size"]=parameters.TryGetValue("pkt_size",out var pkt)&&
   !string.IsNullOrWhiteSpace(pkt)?pkt:"1316";
  parameters["buffer_size"]=parameters.TryGetValue("buffer_size",out var buffer)&&
   !string.IsNullOrWhiteSpace(buffer)?buffer:"4194304";
  // Bitrate and burst values from the user are always dropped, so only the computed pacing below
  // can set them.
  parameters.Remove("bitrate");
  parameters.Remove("burst_bits");
  if(pacedRateKbps>0)
  {
   // CBR pacing requires packets made of whole 188-byte TS packets, at most seven of them.
   if(!int.TryParse(parameters["pkt_size"],out int packetSize)||packetSize<188||packetSize>1316||packetSize%188!=0)
    throw new InvalidOperationException("CBR UDP packet size must be a multiple of 188 bytes, from 188 to 1316.");
   // FFmpeg's UDP bitrate is in bits per second, so kbps is multiplied by 1000 in a long to avoid
   // overflow.
   parameters["bitrate"]=((long)pacedRateKbps*1000).ToString(
    CultureInfo.InvariantCulture);
   // The burst allowance is at least one packet and otherwise 50 ms of data: 5175 kbps gives
   // 258750 bits, above 1316 × 8 = 10528.
   parameters["burst_bits"]=Math.Max(packetSize*8L,pacedRateKbps*50L).ToString(
    CultureInfo.InvariantCulture);
   parameters["fifo_size"]="28672";
  }
  // Multicast destinations get a TTL of 16 unless the URL already sets one.
  if(UdpDestinationUrl.IsMulticastHost(new Uri(address).Host))
  {
   parameters["ttl"]=parameters.TryGetValue("ttl",out var ttl)&&
    !string.IsNullOrWhiteSpace(ttl)?ttl:"16";
  }
  if(!string.IsNullOrWhiteSpace(interfaceAddress))
   parameters["localaddr"]=interfaceAddress;
  return UdpDestinationUrl.NormalizeForFfmpeg(address,parameters);
 }

 // Quote an argument for the FFmpeg command line.
 private static string Quote(string value)
 {
  // Wraps the value in double quotes using the Windows argument-parsing rule: a run of backslashes
  // before a quote is doubled plus one, and a trailing run is doubled before the closing quote, so
  // C:\dir\ becomes "C:\dir\\".
  var sb=new StringBuilder("\"");
  int slashes=0;
  foreach(var ch in value)
  {
   if(ch=='\\'){slashes++;continue;}
   // Backslashes not followed by a quote are written back unchanged, one for one.
   sb.Append('\\',ch=='"'?slashes*2+1:slashes).Append(ch);
   slashes=0;
  }
  return sb.Append('\\',slashes*2).Append('"').ToString();
 }
}
