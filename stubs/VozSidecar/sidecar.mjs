// Stand-in for the Voz SDK's node sidecar (the SDK is not served and no speech model can be had here): the line
// protocol VozTranscriber speaks over stdin and stdout, one JSON object a line, with no network.
//   started                                          -> {"event":"ready","loadSeconds"}
//   {"id","op":"transcribe","samples","sampleRate"}  -> {"id","text","words":[{"text","start","end"}]}
//   {"id","op":"transcribeFile","path"}              -> the same, for a WAV file (read by the npm package wav-decoder)
//   a request that fails                             -> {"id","error"}
// Nothing is downloaded, so no "progress" event is sent. `samples` is base64 of 32-bit little-endian floats.
// Each voiced stretch of the audio becomes one word, timed where it was heard and spelt from its sound.
// Closing stdin ends the sidecar.
import { readFileSync } from "node:fs";
import { createInterface } from "node:readline";
import wav from "wav-decoder";

const rate = 16000;
const frame = 320; // 20 ms
const voiced = 0.03; // RMS above this is sound, about -30 dBFS
const gapFrames = 2; // a word ends after 40 ms of quiet
const syllables = ["ma", "lo", "ti", "ra", "ne", "su", "ko", "vi", "da", "pe"];

/** Mono samples at another rate brought to 16 kHz by linear interpolation. */
function to16k(samples, from) {
  if (from === rate) return samples;
  const out = new Float32Array(Math.floor(samples.length * rate / from));
  for (let i = 0; i < out.length; i++) {
    const at = i * from / rate;
    const j = Math.floor(at);
    const next = samples[Math.min(j + 1, samples.length - 1)];
    out[i] = samples[j] + (next - samples[j]) * (at - j);
  }
  return out;
}

function rms(samples, from, to) {
  let sum = 0;
  for (let i = from; i < to; i++) sum += samples[i] * samples[i];
  return Math.sqrt(sum / Math.max(1, to - from));
}

/** One syllable per 150 ms of the stretch, picked by how often that part crosses zero. */
function spell(samples, from, to) {
  let text = "";
  for (let at = from; at < to; at += 2400) {
    const end = Math.min(at + 2400, to);
    let crossings = 0;
    for (let i = at + 1; i < end; i++) if (samples[i - 1] < 0 !== samples[i] < 0) crossings++;
    text += syllables[Math.floor(crossings * syllables.length / Math.max(1, Math.floor((end - at) / 4))) % syllables.length];
  }
  return { text, start: from / rate, end: to / rate };
}

/** The voiced stretches of 16 kHz mono samples as a transcript. */
function transcribe(samples) {
  const words = [];
  let start = null;
  let end = 0;
  for (let f = 0; f * frame < samples.length; f++) {
    if (rms(samples, f * frame, Math.min(samples.length, (f + 1) * frame)) >= voiced) {
      start ??= f;
      end = f + 1;
    } else if (start !== null && f - end >= gapFrames) {
      words.push(spell(samples, start * frame, end * frame));
      start = null;
    }
  }
  if (start !== null) words.push(spell(samples, start * frame, Math.min(samples.length, end * frame)));
  const text = words.map((w) => w.text).join(" ");
  return { text: text && text[0].toUpperCase() + text.slice(1) + ".", words };
}

function answer(request) {
  switch (request.op) {
    case "transcribe": {
      const bytes = Buffer.from(request.samples ?? "", "base64");
      const samples = new Float32Array(bytes.length >> 2);
      for (let i = 0; i < samples.length; i++) samples[i] = bytes.readFloatLE(4 * i);
      return transcribe(to16k(samples, request.sampleRate ?? rate));
    }
    case "transcribeFile": {
      const audio = wav.decode.sync(readFileSync(request.path));
      const mono = new Float32Array(audio.length);
      for (const channel of audio.channelData)
        for (let i = 0; i < mono.length; i++) mono[i] += channel[i] / audio.numberOfChannels;
      return transcribe(to16k(mono, audio.sampleRate));
    }
    default:
      throw new Error(`unknown op ${request.op}`);
  }
}

const send = (message) => process.stdout.write(JSON.stringify(message) + "\n");
send({ event: "ready", loadSeconds: process.uptime() });
const lines = createInterface({ input: process.stdin });
lines.on("line", (line) => {
  let request = {};
  try {
    request = JSON.parse(line);
    send({ id: request.id, ...answer(request) });
  } catch (e) {
    send({ id: request.id, error: e.message });
  }
});
lines.on("close", () => process.exit(0));
