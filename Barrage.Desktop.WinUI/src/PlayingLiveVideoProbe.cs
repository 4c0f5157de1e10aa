/*
 * Produces a JavaScript expression that, evaluated in the live page, decides which of the caller's
 * receiving stream URLs feeds the one visible playing video. CreateExpression declares the
 * expected account, room and receiving URLs as constants and appends Body, whose result is a JSON
 * string of selected URLs, a reason code and diagnostics. The script first checks that the page
 * URL names the expected account. It then needs exactly one video carrying the focus attribute, or
 * else exactly one visible video, playing with decoded dimensions. Progress samples persist on the
 * window between evaluations, so a selection needs at least two evaluations for the same room.
 */
using System.Text.Json;

namespace Barrage.Desktop.WinUI;

// Builds the small DOM probe for the visible live player. WebView2's native
// video source may be an unrelated or preloaded CDN URL, so the selected
// room's TikTok page state is used to identify the current stream.
internal static class PlayingLiveVideoProbe
{
    internal const string Body = """
let diagnostics = {};
const done = (urls, reason) => JSON.stringify({ urls, reason, diagnostics });
const none = reason => done([], reason);
const normalize = value => typeof value === 'string' ? value.trim().replace(/^@/, '').toLowerCase() : '';
const page = new URL(location.href);
if (!expectedAccount || !expectedRoom || page.protocol !== 'https:'
    || !['www.tiktok.com', 'tiktok.com'].includes(page.hostname)
    || normalize(decodeURIComponent(page.pathname).match(/^\/@([^/]+)\/live\/?$/)?.[1]) !== expectedAccount)
  return none('wrong-page');
const visible = [...document.querySelectorAll('video')].filter(video => {
  const rect = video.getBoundingClientRect(), style = getComputedStyle(video);
  return rect.width > 0 && rect.height > 0 && rect.bottom > 0 && rect.right > 0
    && rect.top < innerHeight && rect.left < innerWidth
    && style.visibility === 'visible' && style.display !== 'none' && Number(style.opacity) > 0;
});
const focused = visible.filter(video => video.hasAttribute?.('data-ralnovik-video-focus'));
const video = focused.length === 1 ? focused[0] : visible.length === 1 ? visible[0] : null;
diagnostics = { visibleVideos: visible.length, focusedVideos: focused.length };
if (!video) return none('no-unique-visible-video');
const sourceKind = value => !value ? 'empty' : value.startsWith('blob:') ? 'blob'
  : /^https:\/\//i.test(value) ? 'https' : 'other';
Object.assign(diagnostics, { sourceKind: sourceKind(video.currentSrc), hasSrcObject: !!video.srcObject,
  paused: video.paused, ended: video.ended, readyState: video.readyState,
  width: video.videoWidth, height: video.videoHeight });
if (video.paused || video.ended || video.readyState < 2 || video.videoWidth <= 0 || video.videoHeight <= 0)
  return none('video-not-playing');
const scope = expectedAccount + ':' + expectedRoom;
const key = '__alvaZoRenderedVideoProbe';
if (!window[key] || window[key].scope !== scope)
  window[key] = { scope, videos: new WeakMap() };
const state = window[key];
let sample = state.videos.get(video);
const src = video.currentSrc;
if (!sample || sample.src !== src) {
  sample = { src, frames: video.getVideoPlaybackQuality?.().totalVideoFrames ?? 0,
    time: video.currentTime, at: -Infinity };
  state.videos.set(video, sample);
  if (typeof video.requestVideoFrameCallback === 'function') {
    const onFrame = () => {
      if (window[key] !== state || state.videos.get(video) !== sample || !video.isConnected || video.currentSrc !== src) return;
      sample.at = performance.now();
      video.requestVideoFrameCallback(onFrame);
    };
    video.requestVideoFrameCallback(onFrame);
  }
  return none('awaiting-first-frame');
}
// Some WebView2 renderers expose requestVideoFrameCallback but do not
// invoke it reliably. Advancing decoded frames or playback time still
// proves the visible player is running.
const frames = video.getVideoPlaybackQuality?.().totalVideoFrames ?? 0;
if (frames > sample.frames || (Number.isFinite(video.currentTime) &&
    Number.isFinite(sample.time) && video.currentTime > sample.time))
  sample.at = performance.now();
sample.frames = frames;
sample.time = video.currentTime;
if (performance.now() - sample.at > 2500) return none('no-advancing-frame');
// Native video exposes its actual URL. A blob URL instead needs the
// current room's metadata to exclude unrelated/preloaded network media.
if (/^https:\/\//i.test(src))
  return receiving.includes(src) ? done([src], 'selected') : none('native-url-not-receiving');
if (!src.startsWith('blob:')) return none('no-video-source');
const entries = [];
let unscopedRoomInfo = false;
for (const id of ['SIGI_STATE', '__UNIVERSAL_DATA_FOR_REHYDRATION__']) {
  try {
    const text = document.getElementById(id)?.textContent || '{}';
    if (text.includes('liveRoomUserInfo')) unscopedRoomInfo = true;
    const root = JSON.parse(text);
    if (root?.LiveRoom?.liveRoomUserInfo) entries.push(root.LiveRoom.liveRoomUserInfo);
    for (const entry of Object.values(root?.__DEFAULT_SCOPE__ || {}))
      if (entry?.liveRoomUserInfo) entries.push(entry.liveRoomUserInfo);
  } catch (_) { }
}
const declared = new Set();
let hasRoomInfo = false, matchingRoom = false;
function collect(value, depth = 0) {
  if (depth > 12 || value == null) return;
  if (typeof value === 'object') {
    for (const entry of Object.values(value)) collect(entry, depth + 1);
  } else if (typeof value === 'string') {
    try { const parsed = JSON.parse(value); if (typeof parsed === 'object') { collect(parsed, depth + 1); return; } } catch (_) { }
    const text = value.replaceAll('\\u002F', '/').replaceAll('\\u002f', '/')
      .replaceAll('\\u0026', '&').replaceAll('\\/', '/').replaceAll('&amp;', '&');
    for (const url of text.match(/https?:\/\/[^\s"'<>\\]+?\.(?:flv|m3u8)(?:\?[^\s"'<>\\]*)?/ig) || []) declared.add(url);
  }
}
for (const entry of entries) {
  const user = entry?.user, room = entry?.liveRoom;
  if (!user || !room) continue;
  hasRoomInfo = true;
  if (normalize(user.uniqueId) !== expectedAccount) continue;
  const ids = [user.roomId, room.roomID].filter(value => value != null && value !== '');
  if (!ids.length || ids.some(value => typeof value !== 'string' || value !== expectedRoom)) continue;
  if (room.status != null && String(room.status) !== '2') continue;
  matchingRoom = true;
  for (const field of ['streamData', 'stream_data', 'stream_url']) collect(room[field]);
}
if ((hasRoomInfo && !matchingRoom) || (unscopedRoomInfo && !entries.length)) return none('wrong-room-metadata');
const active = [...new Set(receiving)];
const matched = active.filter(url => declared.has(url));
if (matched.length === 1) return done(matched, 'selected');
// TikTok may issue a fresh signed URL or redirect the CDN host after
// embedding the same stream path in room metadata.
const declaredPaths = new Set([...declared].map(url => {
  try { return new URL(url).pathname; } catch (_) { return null; }
}).filter(Boolean));
const pathMatched = active.filter(url => declaredPaths.has(new URL(url).pathname));
if (pathMatched.length === 1) return done(pathMatched, 'selected');
if (declared.size) return none('media-url-mismatch');
// Some live pages omit media URLs from the current-room metadata. With
// one visible playing video and one currently receiving stream, that
// active request is the only unambiguous source for this page.
return active.length === 1 ? done(active, 'selected') : none(active.length ? 'multiple-receiving-streams' : 'no-receiving-stream');
""";

    public static string CreateExpression(
        string account,
        string room,
        IEnumerable<string> receivingUrls) => $@"(() => {{ const expectedAccount = {JsonSerializer.Serialize(account.Trim().TrimStart('@').ToLowerInvariant())}; const expectedRoom = {JsonSerializer.Serialize(room)}; const receiving = {JsonSerializer.Serialize(receivingUrls)};
{Body}
}})()";
}
