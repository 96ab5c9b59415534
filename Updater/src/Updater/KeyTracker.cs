/*
 * Estimates the musical key of an audio stream from one-second blocks of samples and decides
 * whether a proposed key chord should be reported. Analyze splits each block into five frames and
 * runs a windowed FFT on each. It turns peak-picked note levels into an 84-value feature vector:
 * three normalised pitch-class bands plus melody, chord and bass-note flags. It keeps the last 40
 * frames and builds a short and a long ChromaProfile from them. SelectChord reads those profiles
 * and passes a chord through FilterKey (EvaluateKey plus TrackKey), then RefineKey, then the beat
 * tracker. Key state persists across calls and is reset when blocks are skipped or the chord's key
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Updater {
	sealed class KeyTracker {
		static KeyTracker() {
			// Major-scale membership: scaleTemplates[key][pitch] is 1 when (pitch-key) mod 12 is
			// one of the seven steps; the +12 keeps the left operand of % non-negative, e.g. key 2
			// holds pitch 1 because (1-2+12)%12=11.
			scaleTemplates=Enumerable.Range(0, 12).Select((key) => Enumerable.Range(0, 12).Select((pitch) => new[] { 0, 2, 4, 5, 7, 9, 11 }.Contains((pitch-key+12)%12)?1:0).ToArray()).ToArray();
			// Indices 0–11 are major triads (0, 4, 7 above the root) and 12–23 minor triads (0, 3,
			// 7) on root%12, so index 14 holds pitches 2, 5 and 9.
			triadTemplates=Enumerable.Range(0, 24).Select((root) => Enumerable.Range(0, 12).Select((pitch) => new[] { 0, root<12?4:3, 7 }.Contains((pitch-root%12+12)%12)?1:0).ToArray()).ToArray();
			// A triad counts for a key only when all three of its pitches lie in the scale
			// (products sum to 3), which gives each key six triads: majors on 0, 5, 7 and minors
			// on 2, 4, 9 relative to the key.
			keyChordTemplates=scaleTemplates.Select((scale) => triadTemplates.Select((triad) => Enumerable.Range(0, 12).Sum((pitch) => scale[pitch]*triad[pitch])
				==3?1:0).ToArray()).ToArray();
		}
		static readonly int[][] scaleTemplates, triadTemplates, keyChordTemplates;
		/// <summary>
		/// Three FFT bins per note for 56 notes starting at MIDI 34: offset 1 is the note's own
		/// frequency, offsets 0 and 2 lie 0.9 semitone below and above and serve as local
		/// background.
		/// </summary>
		readonly int[,] binIndices=new int[3, 56];
		readonly int sampleRate, decimation, frameLength, fftSize;
		/// <summary>
		/// real and imaginary are FFT work buffers shared by every AnalyzeFrame call; magnitudes
		/// covers bins 0 to Nyquist.
		/// </summary>
		readonly double[] window, real, imaginary, magnitudes, sortedMagnitudes, cosTable, sinTable;
		readonly int[] bitReverse;
		/// <summary>
		/// Feature vectors of the last 40 frames, i.e. eight one-second blocks.
		/// </summary>
		readonly Queue<double[]> frames=new();
		readonly BeatTracker beatTracker=new();
		/// <summary>
		/// Up to 12 per-block vectors of key scores relative to the leader, averaged in
		/// UpdateKeyEstimate.
		/// </summary>
		readonly Queue<double[]> keyScoreHistory=new();
		readonly Queue<int> recentKeys=new();
		/// <summary>
		/// Block number of the last UpdateKeyEstimate run; -1 before the first, so a jump other
		/// than +1 clears the histories.
		/// </summary>
		int lastKeyBlock=-1;
		int bestKey, secondKey;
		/// <summary>
		/// lastTrackedBlock does the same job for TrackKey; currentKey is the key being confirmed,
		/// -1 when the last chord was -1.
		/// </summary>
		int lastTrackedBlock=-1, currentKey=-1;
		ChromaProfile recentProfile, longProfile;
		int blockCount;
		/// <summary>
		/// One pitch bitmask per block in the recent window, set from the melody flags.
		/// </summary>
		int[] melodyMasks;
		readonly Queue<bool> confirmations=new();
		/// <summary>
		/// Per-pitch or per-key counters cleared by ResetKey: toneHits counts confirmations in
		/// which a scale pitch was present, modulationVotes counts consecutive checks in which a
		/// key qualified as a candidate.
		/// </summary>
		readonly int[] toneHits=new int[12], modulationVotes=new int[12], candidateMasks=new int[12], previousCandidateMasks=new int[12];
		/// <summary>
		/// Decaying sums (factor .82 per confirmation) that UpdateCandidates compares with the
		/// recent profile.
		/// </summary>
		readonly double[] rootHistory=new double[12], chordHistory=new double[24];
		int confirmedCount;
		double keyCheckTime, profileDistance;
		/// <summary>
		/// Set by ConfirmKey and cleared only by ResetKey; until it is true, FilterKey passes
		/// results through unchanged.
		/// </summary>
		bool keyEstablished;
		internal KeyTracker(int sampleRate) {
			if(sampleRate<4000||sampleRate>384000) {
				throw new ArgumentOutOfRangeException(StringTable.LazyString120());
			}
			this.sampleRate=sampleRate;
			// Averaging groups of samples keeps the analysed rate between 12 kHz and 24 kHz for
			// inputs of 12 kHz or more, e.g. 44100 gives decimation 3 and 14700 Hz.
			decimation=Math.Max(1, this.sampleRate/12000);
			// One fifth of a second at the decimated rate: 44100 gives 2940 samples.
			frameLength=this.sampleRate/5/decimation;
			fftSize=1;
			// Smallest power of two of at least twice the frame, so the rest is zero padding: 2940
			// needs 5880 and becomes 8192.
			while(fftSize<2*frameLength) {
				fftSize*=2;
			}
			window=new double[frameLength];
			real=new double[fftSize];
			imaginary=new double[fftSize];
			magnitudes=new double[fftSize/2+1];
			// Holds bins 1 through fftSize/5-1, the lowest fifth of the spectrum, for the median
			// noise estimate.
			sortedMagnitudes=new double[fftSize/5-1];
			bitReverse=new int[fftSize];
			cosTable=new double[fftSize/2];
			sinTable=new double[fftSize/2];
			for(int i=0;i<frameLength;i++) {
				// Hann window, zero at both ends.
				window[i]=.5-.5*Math.Cos(2*Math.PI*i/(frameLength-1));
			}
			for(int i=1;i<fftSize;i++) {
				// The reverse of i is the reverse of i>>1 shifted right, with the top bit added
				// when i is odd; for size 8, i=3 gives (2>>1)|4=6, i.e. 011 becomes 110.
				bitReverse[i]=bitReverse[i>>1]>>1|(i&1)*(fftSize/2);
			}
			for(int i=0;i<fftSize/2;i++) {
				// Forward-transform twiddles exp(-2πik/N); half a table suffices because
				// butterflies only index k*step below fftSize/2.
				cosTable[i]=Math.Cos(-2*Math.PI*i/fftSize);
				sinTable[i]=Math.Sin(-2*Math.PI*i/fftSize);
			}
			for(int offset=0;offset<3;offset++) {
				for(int note=0;note<56;note++) {
					double frequency=440*Math.Pow(2, (note+34-69)/12.0)*Math.Pow(2, (offset-1)*.9/12);
					// Nearest bin at the decimated rate, clamped to 1..fftSize/2-1 so DC and
					// Nyquist are never read; note 0 (about 58.27 Hz) at 44100 Hz maps to
					// round(32.47)=32.
					binIndices[offset, note]=Math.Max(1, Math.Min(fftSize/2-1, (int)Math.Round(frequency*fftSize/(this.sampleRate/(double)decimation))));
				}
			}
		}
		internal void Analyze(float[] samples) {
			// Each call must supply exactly one second of audio.
			if(samples==null||samples.Length!=sampleRate) {
				throw new ArgumentException(StringTable.mP());
			}
			for(int i=0;i<5;i++) {
				if(frames.Count==40) {
					frames.Dequeue();
				}
				// Frame i starts at i*sampleRate/5; it reads frameLength*decimation samples, which
				// never exceeds sampleRate/5, so it stays inside the block.
				var frame=AnalyzeFrame(samples, i*sampleRate/5);
				frames.Enqueue(frame);
				beatTracker.AddFrame(frame);
			}
			// blockCount is the time unit that keyTime and the check times are compared against.
			blockCount++;
			var history=frames.ToArray();
			// The recent window is the last 15 frames (three blocks); history length is always a
			// multiple of 5, so the division below yields a whole block count of 1 to 3.
			int start=Math.Max(0, history.Length-15);
			recentProfile=BuildProfile(history, start);
			longProfile=BuildProfile(history, 0);
			melodyMasks=new int[(history.Length-start)/5];
			for(int i=start;i<history.Length;i++) {
				for(int pitch=0;pitch<12;pitch++) {
					if(history[i][36+pitch]>0) {
						melodyMasks[(i-start)/5]|=(1<<pitch);
					}
				}
			}
		}
		double[] AnalyzeFrame(float[] samples, int offset) {
			// Both buffers must be zeroed because only frameLength slots are written and the
			// transform runs in place; the rest is zero padding.
			Array.Clear(real, 0, fftSize);
			Array.Clear(imaginary, 0, fftSize);
			double energy=0;
			for(int i=0;i<frameLength;i++) {
				float sum=0;
				for(int j=0;j<decimation;j++) {
					sum+=samples[offset+i*decimation+j];
				}
				float sample=sum/decimation;
				energy+=sample*sample;
				// Writing each windowed sample to its bit-reversed slot lets the butterflies below
				// run in place with no separate reordering pass.
				real[bitReverse[i]]=sample*window[i];
			}
			// Iterative radix-2 decimation-in-time: each stage joins pairs half a block apart, and
			// k*step selects exp(-2πik/size) from the full-size tables.
			for(int size=2;size<=fftSize;size*=2) {
				int half=size/2, step=fftSize/size;
				for(int start=0;start<fftSize;start+=size) {
					for(int k=0;k<half;k++) {
						int even=start+k, odd=even+half, twiddle=k*step;
						double tr=cosTable[twiddle]*real[odd]-sinTable[twiddle]*imaginary[odd];
						double ti=sinTable[twiddle]*real[odd]+cosTable[twiddle]*imaginary[odd];
						real[odd]=real[even]-tr;
						imaginary[odd]=imaginary[even]-ti;
						real[even]+=tr;
						imaginary[even]+=ti;
					}
				}
			}
			for(int i=0;i<magnitudes.Length;i++) {
				magnitudes[i]=Math.Sqrt(real[i]*real[i]+imaginary[i]*imaginary[i]);
			}
			double[] notes=new double[56];
			double total=0, peak=0;
			for(int i=0;i<56;i++) {
				// Centre-bin magnitude minus the mean of its two side bins, clamped at zero, so
				// broadband energy that also lifts neighbours adds nothing.
				double level=Math.Max(0, magnitudes[binIndices[1, i]]-.5*(magnitudes[binIndices[0, i]]+magnitudes[binIndices[2, i]]));
				notes[i]=level;
				total+=level;
				peak=Math.Max(level, peak);
			}
			Array.Copy(magnitudes, 1, sortedMagnitudes, 0, sortedMagnitudes.Length);
			Array.Sort(sortedMagnitudes);
			int middle=sortedMagnitudes.Length/2;
			// Median of the low-spectrum magnitudes; for an odd length both indices match, e.g.
			// 1637 values use index 818 twice.
			double median=(sortedMagnitudes[middle]+sortedMagnitudes[(sortedMagnitudes.Length-1)/2])*.5;
			// A frame counts only with RMS of at least 0.0008 and its strongest note at five times
			// the median; others return all zeros, which BuildProfile does not count as active.
			bool audible=Math.Sqrt(energy/frameLength)>=800/(double)1000000
				&&peak>=5*median;
			// Layout: 0–11 bass, 12–23 mid, 24–35 high pitch-class bands, then flags for melody
			// (36–47), chord (48–71) and bass note (72–83).
			double[] features=new double[84];
			if(!audible) {
				return features;
			}
			for(int i=0;i<56;i++) {
				double level=notes[i];
				// Removes fractions of the notes 12, 19 and 24 semitones lower, whose 2nd, 3rd and
				// 4th harmonics land on this note.
				if(i>=12) {
					level-=.5*notes[i-12];
				}
				if(i>=19) {
					level-=.24*notes[i-19];
				}
				if(i>=24) {
					level-=.13*notes[i-24];
				}
				level=Math.Max(0, level);
				int midi=i+34, pitch=midi%12;
				// Bands overlap (bass up to MIDI 57, mid 47–77, high from 59), so one note can
				// feed two bands.
				if(midi<=57) {
					features[pitch]+=level;
				}
				if(midi>=47&&midi<=77) {
					features[12+pitch]+=level;
				}
				if(midi>=59) {
					features[24+pitch]+=level;
				}
			}
			double highEnergy=0;
			// total is the sum before harmonic removal, floored so the ratios below never divide
			// by zero.
			total=Math.Max(1E-12, total);
			for(int band=0;band<3;band++) {
				int bandStart=12*band;
				double bandSum=0;
				for(int j=0;j<12;j++) {
					bandSum+=features[bandStart+j];
				}
				if(band==2) {
					highEnergy=bandSum;
				}
				// Each band is scaled to sum 1 if its raw sum reaches 3.5%, 5.5% or 6.5% of total,
				// otherwise zeroed; highEnergy keeps the raw high sum.
				double threshold=band==0?.035:band==1?.055:.065, scale=bandSum>=threshold*total?1/Math.Max(1E-12, bandSum):0;
				for(int j=0;j<12;j++) {
					features[bandStart+j]*=scale;
				}
			}
			// ArgMax returns the offset within the band, so best is already a pitch class.
			int best=ArgMax(features, 24, 12, out double bestScore, out double secondScore);
			if(bestScore>=.23&&bestScore-secondScore>=.055&&highEnergy>=.07*total) {
				features[36+best]=1;
			}
			var chroma=new double[12];
			var chordScores=new double[24];
			for(int i=0;i<12;i++) {
				// Each band sums to 1 or 0 and the weights sum to 1, so chroma sums to at most 1.
				chroma[i]=.48*features[12+i]+.28*features[24+i]+.24*features[i];
			}
			for(int i=0;i<24;i++) {
				// Triad match plus a small bonus for bass at the root; i%12 is the root for both
				// major and minor indices.
				chordScores[i]=Dot(triadTemplates[i], chroma)+.08*features[i%12];
			}
			best=ArgMax(chordScores, 0, 24, out bestScore, out secondScore);
			// A chord is flagged only if every triad pitch has at least .055 chroma.
			bool complete=true;
			for(int i=0;i<12;i++) {
				if(triadTemplates[best][i]>0&&chroma[i]<.055) {
					complete=false;
				}
			}
			if(bestScore>=.55&&bestScore-secondScore>=.035) {
				if(complete) {
					features[48+best]=1;
				}
			}
			best=ArgMax(features, 0, 12, out bestScore, out secondScore);
			if(bestScore>=.33&&bestScore-secondScore>=.05) {
				features[72+best]=1;
			}
			return features;
		}
		/// <summary>
		/// Returns the winner's offset from start along with the top two values; an equal later
		/// value becomes second, so a tie gives zero margin and keeps the earlier index.
		/// </summary>
		static int ArgMax(double[] values, int start, int count, out double best, out double second) {
			int index=0;
			best=second=double.NegativeInfinity;
			for(int i=0;i<count;i++) {
				double value=values[start+i];
				if(value>best) {
					second=best;
					best=value;
					index=i;
				} else if(value>second) {
					second=value;
				}
			}
			return index;
		}
		static double Dot(int[] template, double[] values) {
			double sum=0;
			for(int i=0;i<template.Length;i++) {
				sum+=template[i]*values[i];
			}
			return sum;
		}
		/// <summary>
		/// Sums feature vectors from start onward and reduces them to per-pitch shares,
		/// per-active-frame flag rates, threshold counts and key scores.
		/// </summary>
		static ChromaProfile BuildProfile(double[][] history, int start) {
			var profile=new ChromaProfile();
			var sums=new double[84];
			for(int i=start;i<history.Length;i++) {
				double[] frame=history[i];
				// A frame is active only if some bass-band value is non-zero, yet all its features
				// still add to sums.
				bool active=false;
				for(int j=0;j<84;j++) {
					sums[j]+=frame[j];
					if(j<12&&frame[j]!=0) {
						active=true;
					}
				}
				if(active) {
					profile.ActiveFrames++;
				}
			}
			var bandTotals=new double[3];
			for(int i=0;i<36;i++) {
				bandTotals[i/12]+=sums[i];
			}
			for(int i=0;i<3;i++) {
				// Floors keep an empty band from causing division by zero; its shares then stay 0.
				bandTotals[i]=Math.Max(1E-12, bandTotals[i]);
			}
			// Rates are per active frame, with at least 1 as divisor.
			int frameCount=Math.Max(1, profile.ActiveFrames);
			for(int i=0;i<24;i++) {
				profile.ChordRates[i]=sums[48+i]/frameCount;
			}
			for(int i=0;i<12;i++) {
				profile.RootStrength[i]=sums[i]/bandTotals[0];
				profile.ModeStrength[i]=.6*(sums[i+12]/bandTotals[1])+.4*(sums[i+24]/bandTotals[2]);
				profile.MelodyRate[i]=sums[i+36]/frameCount;
				if(profile.MelodyRate[i]>=.055||profile.ModeStrength[i]>=.085||profile.RootStrength[i]>=.12) {
					profile.PresentPitchMask|=(1<<i);
				}
				if(sums[i+36]>=2||profile.ModeStrength[i]>=.095||profile.RootStrength[i]>=.14) {
					profile.StrongPitches++;
				}
				// Rate times ActiveFrames restores the flag count for this root (major plus
				// minor), so this means the root was flagged at least twice.
				if((profile.ChordRates[i]+profile.ChordRates[i+12])*profile.ActiveFrames>=2) {
					profile.RepeatedChordRoots++;
				}
				if(sums[i+72]>=2) {
					profile.RepeatedBassNotes++;
				}
			}
			for(int key=0;key<12;key++) {
				for(int pitch=0;pitch<12;pitch++) {
					// Key score: scale pitches weighted .4 melody, .3 mid/high, .17 bass, plus .13
					// times the rates of the key's six triads.
					profile.KeyScores[key]+=scaleTemplates[key][pitch]*(.4*profile.MelodyRate[pitch]+.3*profile.ModeStrength[pitch]+.17*profile.RootStrength[pitch]);
				}
				profile.KeyScores[key]+=.13*Dot(keyChordTemplates[key], profile.ChordRates);
			}
			return profile;
		}
		/// <summary>
		/// A major chord maps to its root; a minor chord on root r maps to (r+3)%12, e.g. index 21
		/// (root 9) maps to 0.
		/// </summary>
		static int ChordKey(int chord) => (chord+(chord>=12?3:0))%12;
		static int BitCount(int mask) {
			int count=0;
			while(mask!=0) {
				// Clears the lowest set bit, so the loop runs once per set bit.
				mask&=(mask-1);
				count++;
			}
			return count;
		}
		static int ScaleMask(int key) {
			int mask=0;
			for(int pitch=0;pitch<12;pitch++) {
				if(scaleTemplates[key][pitch]!=0) {
					mask|=(1<<pitch);
				}
			}
			return mask;
		}
		sealed class ChromaProfile {
			internal int ActiveFrames, StrongPitches, RepeatedChordRoots, RepeatedBassNotes, PresentPitchMask;
			internal double[] RootStrength=new double[12], ModeStrength=new double[12], MelodyRate=new double[12], ChordRates=new double[24], KeyScores=new double[12];
		}
		sealed class ChordTransition {
			internal int GainedMask, LostMask, GainedMelodyHits;
			internal double GainedWeight, LostWeight, ProfileDelta, RootDelta, ChordDelta, MelodyDelta;
		}
		/// <summary>
		/// delta is +1 for pitches only in the target scale and -1 for those only in the source.
		/// Weights and deltas come from the recent profile, except MelodyDelta, which uses the long
		/// one. GainedMelodyHits counts recent blocks whose melody touched a gained pitch. Needs a
		/// prior Analyze.
		/// </summary>
		ChordTransition Transition(int fromKey, int toKey) {
			var transition=new ChordTransition();
			for(int pitch=0;pitch<12;pitch++) {
				int delta=scaleTemplates[toKey][pitch]-scaleTemplates[fromKey][pitch];
				if(delta>0) {
					transition.GainedMask|=(1<<pitch);
					transition.GainedWeight+=recentProfile.MelodyRate[pitch];
				}
				if(delta<0) {
					transition.LostMask|=(1<<pitch);
					transition.LostWeight+=recentProfile.MelodyRate[pitch];
				}
				transition.ProfileDelta+=delta*recentProfile.ModeStrength[pitch];
				transition.RootDelta+=delta*recentProfile.RootStrength[pitch];
				transition.MelodyDelta+=delta*longProfile.MelodyRate[pitch];
			}
			for(int chord=0;chord<24;chord++) {
				transition.ChordDelta+=(keyChordTemplates[toKey][chord]-keyChordTemplates[fromKey][chord])*recentProfile.ChordRates[chord];
			}
			foreach(int mask in melodyMasks) {
				if((mask&transition.GainedMask)!=0) {
					transition.GainedMelodyHits++;
				}
			}
			return transition;
		}
		bool SupportsModulation(int fromKey, int toKey, bool strict) {
			if(recentProfile.ActiveFrames<8||longProfile.ActiveFrames<13||longProfile.StrongPitches<4) {
				return false;
			}
			var transition=Transition(fromKey, toKey);
			// Rejects when the melody still leans on pitches the new key drops.
			if(transition.LostWeight>=.13&&transition.LostWeight>=.7*transition.GainedWeight) {
				return false;
			}
			if(longProfile.RepeatedChordRoots<2&&longProfile.RepeatedBassNotes<2) {
				return false;
			}
			bool evidence=transition.ProfileDelta>=.027||transition.RootDelta>=.055||transition.ChordDelta>=.125;
			// Three or more new pitches mark a distant key, which must show larger score gains
			// below.
			bool large=BitCount(transition.GainedMask)>=3;
			double recentGain=recentProfile.KeyScores[toKey]-recentProfile.KeyScores[fromKey];
			double longGain=longProfile.KeyScores[toKey]-longProfile.KeyScores[fromKey];
			if(strict) {
				return longProfile.StrongPitches>=5&&transition.GainedMelodyHits>=2
					&&transition.GainedWeight-transition.LostWeight>=.15&&transition.MelodyDelta>=.07
					&&recentGain>=(large?.15:.105)&&longGain>=(large?.085:.05)
					&&evidence;
			}
			bool support=(transition.GainedMelodyHits>=2&&transition.GainedWeight-transition.LostWeight>=.06)
				||transition.ChordDelta>=.22||(transition.ProfileDelta>=.06&&transition.RootDelta>=.075);
			return support&&evidence
				&&recentGain>=(large?.095:.045)&&longGain>=(large?.025:.005);
		}
		/// <summary>
		/// Returns the key chord index to report or -1. A chord of -1 passes keyChord through. A
		/// chord in the same key keeps keyChord. Otherwise a change needs elapsed blocks and
		/// modulation support.
		/// </summary>
		int EvaluateKey(int chord, int keyChord, double keyTime, bool allowChange) {
			if(chord<0) {
				return keyChord;
			}
			int key=ChordKey(chord);
			if(keyChord>=0&&ChordKey(keyChord)==key) {
				return keyChord;
			}
			if(recentProfile==null||blockCount-keyTime<1.5) {
				return -1;
			}
			if(keyChord>=0) {
				// Checks the move from the chord's key toward keyChord's key with the lenient
				// thresholds.
				if(!SupportsModulation(key, ChordKey(keyChord), false)) {
					return -1;
				}
				return keyChord;
			}
			if(!allowChange||blockCount-keyTime<3) {
				return -1;
			}
			var scores=new double[12];
			for(int i=0;i<12;i++) {
				scores[i]=.58*recentProfile.KeyScores[i]+.42*longProfile.KeyScores[i];
			}
			int best=ArgMax(scores, 0, 12, out double bestScore, out double secondScore);
			// A new key must lead the blended scores by .025, differ from the chord's key and pass
			// the strict test.
			if(best==key||bestScore-secondScore<.025||!SupportsModulation(key, best, true)) {
				return -1;
			}
			int relative=(best+9)%12;
			double major=.65*longProfile.RootStrength[best]+.35*(longProfile.ChordRates[best]+longProfile.ChordRates[best+12]);
			double minor=.65*longProfile.RootStrength[relative]+.35*(longProfile.ChordRates[relative]+longProfile.ChordRates[relative+12]);
			// Picks the relative minor (root (best+9)%12) when its tonic strength beats the major
			// by over .025, or is within .025 and the chord itself is minor.
			return minor>major+.025||(Math.Abs(minor-major)<=.025&&chord>=12)
				?12+relative : best;
		}
		/// <summary>
		/// Half the L1 distance of the normalised vectors, 0 to 1: [1,0] against [0,1] gives 1.
		/// Returns 0 when either sum is below .07.
		/// </summary>
		static double Distance(double[] first, double[] second) {
			double firstSum=first.Sum(), secondSum=second.Sum();
			if(Math.Min(firstSum, secondSum)<.07) {
				return 0;
			}
			double distance=0;
			for(int i=0;i<first.Length;i++) {
				distance+=Math.Abs(first[i]/firstSum-second[i]/secondSum);
			}
			return distance*.5;
		}
		void ResetKey(int key, double time) {
			currentKey=key;
			keyCheckTime=time;
			keyEstablished=false;
			confirmedCount=0;
			profileDistance=0;
			confirmations.Clear();
			foreach(var array in new Array[]{toneHits, modulationVotes, candidateMasks, previousCandidateMasks, rootHistory, chordHistory}) {
				Array.Clear(array, 0, array.Length);
			}
		}
		internal bool IsClearlyInKey(int key) {
			var profile=recentProfile;
			int[] scale=scaleTemplates[key];
			double melody=profile.MelodyRate.Sum();
			return profile.ActiveFrames>=9&&profile.StrongPitches>=4
				&&(longProfile.RepeatedChordRoots>=2||longProfile.RepeatedBassNotes>=2)
				&&profile.KeyScores[key]>=profile.KeyScores.Max()-.042
				&&longProfile.KeyScores[key]>=longProfile.KeyScores.Max()-.055
				&&Dot(scale, profile.ModeStrength)>=.72&&Dot(scale, profile.RootStrength)>=.62
				&&(melody<.15||Dot(scale, profile.MelodyRate)>=.77*melody);
		}
		void ConfirmKey() {
			var profile=recentProfile;
			int[] scale=scaleTemplates[currentKey];
			bool confirmed=IsClearlyInKey(currentKey);
			if(confirmations.Count==4) {
				confirmations.Dequeue();
			}
			confirmations.Enqueue(confirmed);
			if(!confirmed) {
				return;
			}
			confirmedCount++;
			// Starts at any key other than currentKey, then moves to the strongest other key by
			// long score.
			int rival=currentKey!=0?0:1;
			for(int i=0;i<12;i++) {
				if(scale[i]!=0&&(profile.PresentPitchMask&(1<<i))!=0) {
					toneHits[i]++;
				}
				rootHistory[i]=.82*rootHistory[i]+profile.RootStrength[i];
				if(i!=currentKey&&longProfile.KeyScores[i]>longProfile.KeyScores[rival]) {
					rival=i;
				}
			}
			for(int i=0;i<24;i++) {
				chordHistory[i]=.82*chordHistory[i]+profile.ChordRates[i];
			}
			bool distinct=false;
			for(int i=0;i<12;i++) {
				// The key counts as distinct if a pitch hit at least twice is in its scale but not
				// the rival's.
				if(toneHits[i]>=2&&scale[i]>scaleTemplates[rival][i]) {
					distinct=true;
				}
			}
			if(confirmations.Count(static (vote) => vote)>=2
				&&confirmedCount>=2
				&&distinct
				&&toneHits.Count((hits) => hits!=0)>=5
				&&toneHits.Count((hits) => hits>=2)>=3
				) {
				keyEstablished=true;
			}
		}
		void UpdateCandidates() {
			Array.Copy(candidateMasks, previousCandidateMasks, candidateMasks.Length);
			// How far recent bass and chord distributions have moved from the decayed history;
			// FilterKey needs at least .19.
			profileDistance=Math.Max(Distance(recentProfile.RootStrength, rootHistory), Distance(recentProfile.ChordRates, chordHistory));
			double top=recentProfile.KeyScores.Max();
			for(int key=0;key<12;key++) {
				ChordTransition transition=Transition(currentKey, key);
				candidateMasks[key]=recentProfile.PresentPitchMask&transition.GainedMask;
				bool melodySupport=transition.GainedWeight-transition.LostWeight>=.075&&transition.GainedMelodyHits>=2
					&&(transition.ProfileDelta>=.03||transition.RootDelta>=.06||transition.ChordDelta>=.10);
				bool profileSupport=transition.ProfileDelta>=.07&&(transition.RootDelta>=.065||transition.ChordDelta>=.18);
				bool candidate=(key!=currentKey)&&recentProfile.ActiveFrames>=9&&recentProfile.StrongPitches>=4
					&&candidateMasks[key]!=0
					&&recentProfile.KeyScores[key]>=top-.03
					&&recentProfile.KeyScores[key]-recentProfile.KeyScores[currentKey]>=.055
					&&transition.LostWeight<.14
					&&(melodySupport||profileSupport);
				// Votes count consecutive checks (one per three blocks) and drop to 0 on any miss.
				modulationVotes[key]=candidate?modulationVotes[key]+1 : 0;
			}
		}
		void TrackKey(int chord, double keyTime) {
			int key=chord<0 ? -1 : ChordKey(chord);
			// A skipped block counts as a gap; the check time then moves to at least the current
			// block, so three more blocks must pass.
			bool gap=recentProfile!=null&&lastTrackedBlock>=0&&(blockCount!=lastTrackedBlock&&blockCount!=lastTrackedBlock+1);
			if(gap||key!=currentKey) {
				ResetKey(key, gap?Math.Max(keyTime, blockCount):keyTime);
			}
			if(recentProfile==null||blockCount==lastTrackedBlock) {
				return;
			}
			lastTrackedBlock=blockCount;
			// Confirmation runs at most once every three blocks, measured from keyCheckTime.
			if(currentKey<0||blockCount-keyCheckTime<3) {
				return;
			}
			keyCheckTime=blockCount;
			ConfirmKey();
			if(keyEstablished) {
				UpdateCandidates();
			}
		}
		/// <summary>
		/// Once a key is established, a change to another key is held (-1) until votes, score
		/// leads, pitch coverage and profile movement all agree.
		/// </summary>
		int FilterKey(int chord, int keyChord, double keyTime, bool allowChange) {
			int result=EvaluateKey(chord, keyChord, keyTime, allowChange);
			TrackKey(chord, keyTime);
			if(!keyEstablished||result<0||ChordKey(result)==currentKey) {
				return result;
			}
			int key=ChordKey(result);
			// Two votes means the key qualified in two consecutive checks.
			if(modulationVotes[key]<2
				||longProfile.KeyScores[key]<longProfile.KeyScores.Max()-.018
				||longProfile.KeyScores[key]-longProfile.KeyScores[currentKey]<.07) {
				return -1;
			}
			ChordTransition transition=Transition(currentKey, key);
			if(transition.GainedWeight-transition.LostWeight<-.035
				||BitCount(longProfile.PresentPitchMask&ScaleMask(key))<5
				||BitCount(candidateMasks[key]|previousCandidateMasks[key])<(BitCount(transition.GainedMask)>=3?2:1)) {
				return -1;
			}
			if((longProfile.RepeatedChordRoots<2&&longProfile.RepeatedBassNotes<2)||profileDistance<.19) {
				return -1;
			}
			return result;
		}
		internal bool ConfirmsKeyChange(int fromKey, int toKey) {
			if(recentProfile.ActiveFrames<9||recentProfile.StrongPitches<4||recentProfile.KeyScores.Max()-recentProfile.KeyScores[toKey]>.045) {
				return false;
			}
			int[] scale=scaleTemplates[toKey];
			if(Dot(scale, recentProfile.ModeStrength)<.72) {
				return false;
			}
			// A change is backed either by repeated bass notes with in-scale roots or by repeated
			// chords that are mostly the key's triads.
			bool cadence=recentProfile.RepeatedBassNotes>=2&&Dot(scale, recentProfile.RootStrength)>=.65;
			bool sustained=recentProfile.RepeatedChordRoots>=2&&Dot(keyChordTemplates[toKey], recentProfile.ChordRates)>=.48;
			if(!cadence&&!sustained) {
				return false;
			}
			ChordTransition transition=Transition(fromKey, toKey);
			return transition.ProfileDelta>=.025||transition.GainedWeight-transition.LostWeight>=.045;
		}
		static double TonicStrength(ChromaProfile profile, int key) {
			return .65*profile.RootStrength[key]+.35*(profile.ChordRates[key]+profile.ChordRates[key+12]);
		}
		double KeyStrength(int key) {
			// Strength of the key read as major or as its relative minor, whichever is higher.
			return Math.Max(TonicStrength(longProfile, key), TonicStrength(longProfile, (key+9)%12));
		}
		void UpdateKeyEstimate() {
			if(lastKeyBlock==blockCount) {
				return;
			}
			// A skipped block clears both histories.
			if(lastKeyBlock+1!=blockCount) {
				keyScoreHistory.Clear();
				recentKeys.Clear();
			}
			lastKeyBlock=blockCount;
			var scores=new double[12];
			for(int i=0;i<12;i++) {
				scores[i]=longProfile.KeyScores[i]+.1*KeyStrength(i);
			}
			double top=scores.Max();
			var relative=new double[12];
			for(int i=0;i<12;i++) {
				relative[i]=scores[i]-top;
			}
			if(keyScoreHistory.Count==12) {
				keyScoreHistory.Dequeue();
			}
			keyScoreHistory.Enqueue(relative);
			for(int i=0;i<12;i++) {
				double sum=0;
				foreach(var past in keyScoreHistory) {
					sum+=past[i];
				}
				// Relative scores are 0 for the leader and negative otherwise, so keys that
				// trailed over the last 12 blocks are pulled down.
				scores[i]=.68*scores[i]+.32*sum/keyScoreHistory.Count;
			}
			bestKey=ArgMax(scores, 0, 12, out double bestScore, out double secondScore);
			// Masking the winner lets the second ArgMax find the runner-up.
			scores[bestKey]=double.NegativeInfinity;
			secondKey=ArgMax(scores, 0, 12, out bestScore, out secondScore);
			if(recentKeys.Count==3) {
				recentKeys.Dequeue();
			}
			recentKeys.Enqueue(bestKey);
		}
		static bool Favors(ChromaProfile profile, int key, int other) {
			double modeDelta=0, melodyDelta=0, rootDelta=0;
			for(int pitch=0;pitch<12;pitch++) {
				int delta=scaleTemplates[key][pitch]-scaleTemplates[other][pitch];
				modeDelta+=delta*profile.ModeStrength[pitch];
				melodyDelta+=delta*profile.MelodyRate[pitch];
				rootDelta+=delta*profile.RootStrength[pitch];
			}
			rootDelta+=.5*(Dot(keyChordTemplates[key], profile.ChordRates)-Dot(keyChordTemplates[other], profile.ChordRates));
			return modeDelta>=.035&&(melodyDelta>=.045||rootDelta>=.075);
		}
		static bool IsFifthApart(int first, int second) {
			// For pitch classes 0–11, a fifth mod 12 always shows as an absolute difference of 5
			// or 7, e.g. 11 and 4 differ by 7.
			int distance=Math.Abs(first-second);
			return distance==5||distance==7;
		}
		int RefineKey(int chord, int keyChord, double keyTime, bool allowChange, int result) {
			// Refinement only acts during the first 45 blocks and only while no key is
			// established.
			if(blockCount>45) {
				return result;
			}
			UpdateKeyEstimate();
			if(chord<0||keyEstablished||blockCount-keyTime<3) {
				return result;
			}
			int key=ChordKey(chord);
			if(keyChord>=0&&ChordKey(keyChord)==key) {
				return result;
			}
			if(result>=0&&ChordKey(result)!=key) {
				int target=ChordKey(result);
				foreach(int estimate in new[]{bestKey, secondKey}) {
					// Vetoes a change between two keys that both sit a fifth from a leading
					// estimate unless the long profile prefers the target over that estimate.
					if(IsFifthApart(key, estimate)&&IsFifthApart(target, estimate)&&!Favors(longProfile, target, estimate)) {
						result=-1;
						break;
					}
				}
			}
			if(result>=0||!allowChange||!IsFifthApart(bestKey, key)) {
				return result;
			}
			// Proposes bestKey only if it led each of the last three blocks and beats the chord's
			// key in both profiles.
			if(recentKeys.Count!=3||recentKeys.Any((recent) => recent!=bestKey)
				||recentProfile.ActiveFrames<10||longProfile.StrongPitches<5||Math.Max(longProfile.RepeatedBassNotes, longProfile.RepeatedChordRoots)<2
				||!Favors(longProfile, bestKey, key)||!Favors(recentProfile, bestKey, key)
				||recentProfile.KeyScores[bestKey]<recentProfile.KeyScores[key]+.035
				||(!Favors(longProfile, bestKey, secondKey)&&KeyStrength(bestKey)<KeyStrength(secondKey)+.055)
			) {
				return result;
			}
			int relative=(bestKey+9)%12;
			double difference=TonicStrength(longProfile, relative)-TonicStrength(longProfile, bestKey);
			return difference>.025||(Math.Abs(difference)<=.025&&chord>=12) ? 12+relative : bestKey;
		}
		internal int SelectChord(int chord, int keyChord, double keyTime, bool allowChange) {
			// -1 means no chord; anything else must be one of the 24 triad indices.
			if(chord<-1||chord>=24||keyChord<-1||keyChord>=24) {
				throw new ArgumentOutOfRangeException(StringTable.LazyString182());
			}
			int result=FilterKey(chord, keyChord, keyTime, allowChange);
			// Before the first Analyze there are no profiles, so refinement and the beat tracker
			// are skipped.
			if(recentProfile==null) {
				return result;
			}
			result=RefineKey(chord, keyChord, keyTime, allowChange, result);
			// The beat tracker makes the final choice from the filtered result.
			return beatTracker.ProcessSlot(this, blockCount, chord, keyTime, allowChange, result);
		}
	}
}
