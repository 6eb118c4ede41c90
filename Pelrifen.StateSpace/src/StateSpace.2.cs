/*
 * Stores a model as flat arrays of states, transitions and branches, plus one bitset over states
 * per atomic proposition and one double per branch per reward, held in memory or in files under a
 * folder. Each Get method pins a section and returns a Disposer that releases it, and an Accessor
 * pins them all. The model's buffers grow through Add calls between StartExpand and disposing the
 * accessor it returns: a full buffer is doubled and that accessor's pointers re-pinned, and
 * disposal trims them. Named auxiliary buffers sit in a dictionary whose keys a stack of scopes
 * tracks, and AP- keys read propositions as bitmaps.
 */
using System;  
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Pelrifen.Numerics.LinearAlgebra;

namespace Pelrifen.StateSpace {
  public sealed class StateSpace : IDisposable{

    private readonly DirectoryInfo folder;
    /// <summary>
    /// Number of states in use; while expanding, the states buffer may have room for more than
    /// this.
    /// </summary>
    private long stateCount;
    private readonly int atomicPropositionCount;
    /// <summary>
    /// Transitions and branches likewise count entries in use, not buffer capacity.
    /// </summary>
    private long transitionCount;
    private long branchCount;
    private readonly int rewardCount;
    /// <summary>
    /// Each atomic proposition buffer is a bitset with one bit per state, so these grow with the
    /// states buffer.
    /// </summary>
    private readonly Memory states;
    private readonly Memory[] atomicPropositions;
    private readonly Memory transitions;
    private readonly Memory branches;
    /// <summary>
    /// One buffer per reward, each holding one double per branch, so they grow with the branches
    /// buffer.
    /// </summary>
    private readonly Memory[] rewards;

    /// <summary>
    /// Floor on entry counts: in-memory buffers start with room for 4 entries, and growth from 0 to
    /// 4 entries jumps straight to room for 8.
    /// </summary>
    private const int MinAllocation = 4;

    /// <summary>
    /// Auxiliary buffers by key; each is disposed when dropped or when the state space is disposed.
    /// </summary>
    private readonly Dictionary<string, Memory> data = new Dictionary<string, Memory>();
    /// <summary>
    /// CloseDataScope refuses to pop this root, so the stack never becomes empty.
    /// </summary>
    private readonly Stack<HashSet<string>> scopes = new Stack<HashSet<string>>(new HashSet<string>[] {new HashSet<string>()}); // root scope for all data accessible outside child-scopes

    /// <summary>
    /// A range of consecutive states plus the indices of partitions it leads to; the constructor
    /// rejects a negative index, offset or count and a null successor array.
    /// </summary>
    public sealed class Partition {
      public int Index { get; }
      public long StateOffset { get; }
      public long StateCount { get; }
      public int[] SuccessorIndices { get; }
      public StateSpace StateSpace { get; internal set; }
      public Partition(int index, long stateOffset, long stateCount, int[] successorIndices, StateSpace stateSpace = null) {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        if (stateOffset < 0) throw new ArgumentOutOfRangeException(nameof(stateOffset));
        if (stateCount < 0) throw new ArgumentOutOfRangeException(nameof(stateCount));
        if (successorIndices == null) throw new ArgumentNullException(nameof(successorIndices));
        Index = index;
        StateOffset = stateOffset;
        StateCount = stateCount;
        SuccessorIndices = successorIndices;
        StateSpace = stateSpace;
      }
    }
    /// <summary>
    /// Null means unset; the Partitions getter then builds one partition spanning all states.
    /// </summary>
    private Partition[] partitions;
    private bool partitionsAreForwardAcyclic;

    public StateSpace(DirectoryInfo folder, long stateCount, int atomicPropositionCount, long transitionCount, long branchCount, int rewardCount, Memory states, Memory[] atomicPropositions, Memory transitions, Memory branches, Memory[] rewards, Partition[] partitions = null, bool partitionsAreForwardAcyclic = false) {
      if (rewardCount != rewards.Length) throw new ArgumentException();
      this.folder = folder;
      this.stateCount = stateCount;
      this.transitionCount = transitionCount;
      this.branchCount = branchCount;
      this.rewardCount = rewardCount;
      this.atomicPropositionCount = atomicPropositionCount;
      this.states = states;
      this.atomicPropositions = atomicPropositions;
      this.transitions = transitions;
      this.branches = branches;
      this.rewards = rewards;
      this.partitions = partitions;
      // With no partitions given the flag is forced to true, matching the single partition the
      // Partitions getter builds later.
      this.partitionsAreForwardAcyclic = partitions == null ? true : partitionsAreForwardAcyclic;
      // Back-links each supplied partition to this instance.
      if (partitions != null) foreach (var partition in partitions) partition.StateSpace = this;
    }

    public unsafe StateSpace(DirectoryInfo folder, string suffix, long stateCount, int atomicPropositionCount, long transitionCount, long branchCount, int rewardCount = 0) {
      this.folder = folder;
      this.stateCount = stateCount;
      this.atomicPropositionCount = atomicPropositionCount;
      this.transitionCount = transitionCount;
      this.branchCount = branchCount;
      this.rewardCount = rewardCount;
      partitions = null;
      partitionsAreForwardAcyclic = true;
      rewards = new Memory[this.rewardCount];
      atomicPropositions = new Memory[this.atomicPropositionCount];
      // Without a folder, buffers live in memory with room for at least MinAllocation entries, and
      // proposition and reward buffers are zeroed.
      if (this.folder == null) {
        states = new Memory(Math.Max(this.stateCount, MinAllocation) * sizeof(State));
        for (int i = 0; i < atomicPropositions.Length; i++) atomicPropositions[i] = new Memory(UnsafeBitSet.SizeOf(Math.Max(this.stateCount, MinAllocation)), true);
        transitions = new Memory(Math.Max(this.transitionCount, MinAllocation) * sizeof(Transition));
        branches = new Memory(Math.Max(this.branchCount, MinAllocation) * sizeof(Branch));
        for (int i = 0; i < rewards.Length; i++) rewards[i] = new Memory(Math.Max(this.branchCount, MinAllocation) * sizeof(double), true);
      } else {
        // A suffix becomes part of every file name, e.g. suffix b gives States (b).bin and AP 0
        // (b).bin; null adds nothing.
        var suffix2 = suffix == null ? String.Empty : " (" + suffix + ")";
        // File-backed buffers are sized exactly to the given counts, so with zero counts the first
        // Add call of each kind resizes.
        states = new Memory(this.stateCount * sizeof(State), Path.Combine(this.folder.FullName, "States" + suffix2 + ".bin"), FileMode.CreateNew);
        for (int i = 0; i < atomicPropositions.Length; i++) atomicPropositions[i] = new Memory(UnsafeBitSet.SizeOf(this.stateCount), Path.Combine(this.folder.FullName, "AP " + i.ToString(CultureInfo.InvariantCulture) + suffix2 + ".bin"), FileMode.CreateNew, true);
        transitions = new Memory(this.transitionCount * sizeof(Transition), Path.Combine(this.folder.FullName, "Transitions" + suffix2 + ".bin"), FileMode.CreateNew);
        branches = new Memory(this.branchCount * sizeof(Branch), Path.Combine(this.folder.FullName, "Branches" + suffix2 + ".bin"), FileMode.CreateNew);
        for (int i = 0; i < rewards.Length; i++) rewards[i] = new Memory(this.branchCount * sizeof(double), Path.Combine(this.folder.FullName, "Reward " + i.ToString(CultureInfo.InvariantCulture) + suffix2 + ".bin"), FileMode.CreateNew, true);
      }
    }

    /// <summary>
    /// Starts with zero states, transitions and branches, ready for StartExpand.
    /// </summary>
    public StateSpace(DirectoryInfo folder, string suffix, int atomicPropositionCount, int rewardCount = 0) : this(folder, suffix, 0, atomicPropositionCount, 0, 0, rewardCount) {
    }

    /// <summary>
    /// In-memory variant: no folder and no file names.
    /// </summary>
    public StateSpace(int atomicPropositionCount, int rewardCount = 0) : this(null, null, 0, atomicPropositionCount, 0, 0, rewardCount) {
    }

    /// <summary>
    /// Releases every owned buffer, auxiliary data included.
    /// </summary>
    public void Dispose() {
      states.Dispose();
      for (int i = 0; i < atomicPropositions.Length; i++) atomicPropositions[i].Dispose();
      transitions.Dispose();
      branches.Dispose();
      for (int i = 0; i < rewards.Length; i++) rewards[i].Dispose();
      foreach (var d in data.Values) d.Dispose();
    }

    public void ZeroAtomicProposition(int atomicPropositionIndex) {
      atomicPropositions[atomicPropositionIndex].Clear();
    }

    /// <summary>
    /// Returns the pointer together with the Disposer that releases it; AddState releases and
    /// re-takes such a pair around each resize.
    /// </summary>
    public unsafe Disposer GetStates(out State* ptr) {
      byte* ptr2;
      var result = states.Get(out ptr2);
      ptr = (State*) ptr2;
      return result;
    }

    public unsafe Disposer GetAtomicProposition(int atomicPropositionIndex, out UnsafeBitSet ap) {
      byte* ptr;
      var result = atomicPropositions[atomicPropositionIndex].Get(out ptr);
      // The bitset length is the current state count, not the buffer capacity.
      ap = new UnsafeBitSet(ptr, stateCount);
      return result;
    }

    /// <summary>
    /// Pins every proposition and returns one Disposer that releases them all; with zero
    /// propositions the array is empty.
    /// </summary>
    public unsafe Disposer GetAtomicPropositions(out UnsafeBitSet[] aps) {
      var disposers = new Disposer[atomicPropositionCount];
      aps = new UnsafeBitSet[atomicPropositionCount];
      for (int i = 0; i < aps.Length; i++) {
        byte* ptr;
        disposers[i] = atomicPropositions[i].Get(out ptr);
        aps[i] = new UnsafeBitSet(ptr, stateCount);
      }
      return new Disposer(() => { foreach (var d in disposers) d.Dispose(); });
    }

    public unsafe Disposer GetTransitions(out Transition* ptr) {
      byte* ptr2;
      var result = transitions.Get(out ptr2);
      ptr = (Transition*) ptr2;
      return result;
    }

    public unsafe Disposer GetBranches(out Branch* ptr) {
      byte* ptr2;
      var result = branches.Get(out ptr2);
      ptr = (Branch*) ptr2;
      return result;
    }

    public unsafe Disposer GetRewardValues(int rewardIndex, out double* ptr) {
      byte* ptr2;
      var result = rewards[rewardIndex].Get(out ptr2);
      ptr = (double*) ptr2;
      return result;
    }

    /// <summary>
    /// Same pattern as GetAtomicPropositions: one combined Disposer over every reward buffer.
    /// </summary>
    public unsafe Disposer GetRewardValues(out double*[] ptrs) {
      var disposers = new Disposer[rewardCount];
      ptrs = new double*[rewardCount];
      for (int i = 0; i < ptrs.Length; i++) {
        byte* ptr;
        disposers[i] = rewards[i].Get(out ptr);
        ptrs[i] = (double*) ptr;
      }
      return new Disposer(() => { foreach (var d in disposers) d.Dispose(); });
    }

    public class Accessor : IDisposable { // keeps the memory in location
      private readonly StateSpace stateSpace;
      private readonly Disposer extraDisposer;
      public unsafe State* States;
      public UnsafeBitSet[] AtomicPropositions;
      public unsafe Transition* Transitions;
      public unsafe Branch* Branches;
      public unsafe double*[] RewardValues;
      internal Disposer StatesDisposer;
      internal Disposer AtomicPropositionsDisposer;
      internal Disposer TransitionsDisposer;
      internal Disposer BranchesDisposer;
      internal Disposer RewardValuesDisposer;

      /// <summary>
      /// Pins all five sections on construction; extraDisposer defaults to an empty Disposer.
      /// </summary>
      public unsafe Accessor(StateSpace stateSpace, Disposer extraDisposer = new Disposer()) {
        if (stateSpace == null) throw new ArgumentNullException(nameof(stateSpace));
        this.stateSpace = stateSpace;
        StatesDisposer = stateSpace.GetStates(out States);
        AtomicPropositionsDisposer = stateSpace.GetAtomicPropositions(out AtomicPropositions);
        TransitionsDisposer = stateSpace.GetTransitions(out Transitions);
        BranchesDisposer = stateSpace.GetBranches(out Branches);
        RewardValuesDisposer = stateSpace.GetRewardValues(out RewardValues);
        this.extraDisposer = extraDisposer;
      }

      public long AddState() {
        return stateSpace.AddState();
      }

      /// <summary>
      /// Writes through States after the add, when it already points at the possibly regrown
      /// buffer, so callers must not keep an older copy of the pointer.
      /// </summary>
      public unsafe long AddState(int transitionCount, long transitionIndex, double exitRate = Double.NaN) {
        var index = stateSpace.AddState();
        States[index] = new State(transitionCount, transitionIndex, exitRate);
        return index;
      }

      public long AddTransition() {
        return stateSpace.AddTransition();
      }

      public unsafe long AddTransition(int branchCount, long branchIndex) {
        var index = stateSpace.AddTransition();
        Transitions[index] = new Transition(branchCount, branchIndex);
        return index;
      }

      public long AddBranch() {
        return stateSpace.AddBranch();
      }

      public unsafe long AddBranch(double probability, long targetStateIndex) {
        var index = stateSpace.AddBranch();
        Branches[index] = new Branch(probability, targetStateIndex);
        return index;
      }

      public unsafe void Dispose() {
        StatesDisposer.Dispose();
        AtomicPropositionsDisposer.Dispose();
        TransitionsDisposer.Dispose();
        BranchesDisposer.Dispose();
        RewardValuesDisposer.Dispose();
        States = null;
        AtomicPropositions = null;
        Transitions = null;
        Branches = null;
        RewardValues = null;
        // Runs last, so for an expansion accessor EndExpand clears the active accessor and trims
        // only after every pin is released.
        extraDisposer.Dispose();
      }
    }

    /// <summary>
    /// Only one expansion may be active; a second call before disposing the first accessor throws.
    /// </summary>
    public Accessor StartExpand(bool trimExcess = true) {
      if (appendAccessor != null) throw new InvalidOperationException();
      // Adding states invalidates any partitioning; the getter rebuilds a single partition
      // afterwards.
      partitions = null;
      return appendAccessor = new Accessor(this, new Disposer(() => EndExpand(trimExcess)));
    }

    private void EndExpand(bool trimExcess) {
      appendAccessor = null;
      if (trimExcess) TrimExcess();
    }

    /// <summary>
    /// Shrinks buffers to the entries in use, e.g. 5 states in room for 8 leaves room for exactly
    /// 5.
    /// </summary>
    private unsafe void TrimExcess() {
      if (stateCount * sizeof(State) < states.Length) {
        states.Resize(stateCount * sizeof(State), false);
        if (rewards.Length != 0) {
          var apLengthBytes = UnsafeBitSet.SizeOf(stateCount);
          for (int i = 0; i < atomicPropositions.Length; i++) atomicPropositions[i].Resize(apLengthBytes, false);
        }
      }
      if (transitionCount * sizeof(Transition) < transitions.Length) transitions.Resize(transitionCount * sizeof(Transition), false);
      // Reward buffers are cut together with branches since they are indexed per branch.
      if (branchCount * sizeof(Branch) < branches.Length) {
        var branchesLengthBytes = branchCount * sizeof(Branch);
        branches.Resize(branchesLengthBytes, false);
        if (rewards.Length != 0) for (int i = 0; i < rewards.Length; i++) rewards[i].Resize(branchesLengthBytes, false);
      }
    }

    private Accessor appendAccessor;

    /// <summary>
    /// Needs an active expansion because it refreshes appendAccessor's pins. When full it releases
    /// the states pin, doubles capacity and re-pins, then does the same for propositions: 8 states
    /// in room for 8 gives room for 16 states and 16 bits per proposition. Returns the old count as
    /// the new state's index.
    /// </summary>
    private unsafe long AddState() {
      if (stateCount * sizeof(State) == states.Length) {
        appendAccessor.StatesDisposer.Dispose();
        long maxBits = Math.Max(stateCount, MinAllocation) * 2;
        states.Resize(maxBits * sizeof(State), true);
        appendAccessor.StatesDisposer = GetStates(out appendAccessor.States);
        if (atomicPropositions.Length != 0) {
          appendAccessor.AtomicPropositionsDisposer.Dispose();
          for (int i = 0; i < atomicPropositions.Length; i++) atomicPropositions[i].Resize(UnsafeBitSet.SizeOf(maxBits), true);
          appendAccessor.AtomicPropositionsDisposer = GetAtomicPropositions(out appendAccessor.AtomicPropositions);
        }
      }
      return stateCount++;
    }

    private unsafe long AddTransition() {
      if (transitionCount * sizeof(Transition) == transitions.Length) {
        appendAccessor.TransitionsDisposer.Dispose();
        // Computed in bytes here: 4 transitions at capacity become room for 8.
        long maxBits = Math.Max(transitionCount, MinAllocation) * sizeof(Transition) * 2;
        transitions.Resize(maxBits, true);
        appendAccessor.TransitionsDisposer = GetTransitions(out appendAccessor.Transitions);
      }
      return transitionCount++;
    }

    private unsafe long AddBranch() {
      if (branchCount * sizeof(Branch) == branches.Length) {
        appendAccessor.BranchesDisposer.Dispose();
        // Doubles the branch count; reward buffers follow with one double per branch, e.g. full at
        // 4 branches gives room for 8 branches and 8 values per reward.
        var maxBits = Math.Max(branchCount, MinAllocation) * 2;
        branches.Resize(maxBits * sizeof(Branch), true);
        appendAccessor.BranchesDisposer = GetBranches(out appendAccessor.Branches);
        if (rewards.Length != 0) {
          appendAccessor.RewardValuesDisposer.Dispose();
          for (int i = 0; i < rewards.Length; i++) rewards[i].Resize(maxBits * sizeof(double), true);
          appendAccessor.RewardValuesDisposer = GetRewardValues(out appendAccessor.RewardValues);
        }
      }
      return branchCount++;
    }

    /// <summary>
    /// Keys with this prefix followed by an index address atomic proposition bitsets through the
    /// bitmap methods.
    /// </summary>
    private const string AtomicPropositionDataKeyPrefix = "AP-";

    /// <summary>
    /// Index 3 gives AP-3; negative indices give null, which GetBitmap turns into a null bitmap.
    /// </summary>
    public static string GetAtomicPropositionDataKey(int atomicPropositionIndex) {
      if (atomicPropositionIndex < 0) return null;
      return AtomicPropositionDataKeyPrefix + atomicPropositionIndex.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any key with the AP- prefix counts as present whatever follows, so out-of-range indices also
    /// report true.
    /// </summary>
    public bool HasData(string key) {
      return data.ContainsKey(key) || key.StartsWith(AtomicPropositionDataKeyPrefix);
    }

    /// <summary>
    /// Keys allocated or moved in while this scope is innermost are dropped when the returned
    /// Disposer closes it.
    /// </summary>
    public Disposer OpenDataScope() {
      scopes.Push(new HashSet<String>());
      return new Disposer(CloseDataScope);
    }

    /// <summary>
    /// The root scope cannot be closed. Keys are copied to a list first because DropData removes
    /// them from this set during the loop.
    /// </summary>
    private void CloseDataScope() {
      if (scopes.Count <= 1) throw new InvalidOperationException();
      foreach (var key in scopes.Peek().ToList()) DropData(key);
      scopes.Pop();
    }

    /// <summary>
    /// Length -1 means one bit per current state; bitmaps are zeroed by default.
    /// </summary>
    public void AllocateBitmap(string key, long length = -1, bool zeroMemory = true) {
      AllocateData(key, UnsafeBitSet.SizeOf(length == -1 ? stateCount : length), zeroMemory);
    }

    public void AllocateData(string key, long bytes, bool zeroMemory = false) {
      int apId;
      // Rejects keys naming an existing proposition, e.g. AP-2 with 3 propositions; AP-5 with 3 is
      // plain data, and NumberStyles.None makes a sign or spaces plain data too.
      if (key.StartsWith(AtomicPropositionDataKeyPrefix) && Int32.TryParse(key.Substring(AtomicPropositionDataKeyPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out apId) && apId < atomicPropositionCount) throw new ArgumentException();
      // Dictionary.Add throws on a duplicate key.
      if (folder == null) data.Add(key, new Memory(bytes, zeroMemory)); else {
        var name = RemoveInvalidPathChars(key);
        var filename = name + ".bin";
        var id = 0;
        while (File.Exists(Path.Combine(folder.FullName, filename))) filename = name + " (" + (id++).ToString(CultureInfo.InvariantCulture) + ")" + ".bin";
        var filepath = Path.Combine(folder.FullName, filename);
        data.Add(key, new Memory(bytes, filepath, FileMode.CreateNew, zeroMemory));
      }
      // Registers the key in the innermost scope so closing that scope frees the buffer.
      scopes.Peek().Add(key);
    }

    public Disposer GetBitmap(string key, out UnsafeBitSet bitmap) {
      return GetBitmap(key, stateCount, out bitmap);
    }

    /// <summary>
    /// A null key yields a null bitmap and an empty Disposer. An in-range AP key returns the
    /// proposition, whose length is the state count whatever length is passed; other keys must have
    /// been allocated.
    /// </summary>
    public unsafe Disposer GetBitmap(string key, long length, out UnsafeBitSet bitmap) {
      if (key == null) {
        bitmap = null;
        return new Disposer();
      }
      int apId;
      if (key.StartsWith(AtomicPropositionDataKeyPrefix) && Int32.TryParse(key.Substring(AtomicPropositionDataKeyPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out apId) && apId < atomicPropositionCount) return GetAtomicProposition(apId, out bitmap);
      byte* ptr;
      var result = GetData(key, out ptr);
      bitmap = new UnsafeBitSet(ptr, length);
      return result;
    }

    /// <summary>
    /// The dictionary indexer throws for an unknown key.
    /// </summary>
    public unsafe Disposer GetData(string key, out byte* ptr) {
      return data[key].Get(out ptr);
    }

    public void ResizeData(string key, long length, bool zeroMemory = false) {
      data[key].Resize(length, zeroMemory);
    }

    public void ZeroData(string key) {
      data[key].Clear();
    }

    /// <summary>
    /// The key is removed from every scope that records it, including outer scopes.
    /// </summary>
    public void DropData(string key) {
      foreach (var scope in scopes) scope.Remove(key);
      // Disposes the buffer before removing the entry, so the key must exist.
      data[key].Dispose();
      data.Remove(key);
    }

    /// <summary>
    /// The new key is registered only in the innermost scope, whichever scope held the old key, so
    /// it lives until that scope closes.
    /// </summary>
    public void MoveData(string oldKey, string newKey) {
      data.Add(newKey, data[oldKey]);
      data.Remove(oldKey);
      foreach (var scope in scopes) scope.Remove(oldKey);
      scopes.Peek().Add(newKey);
    }

    /// <summary>
    /// Swaps the buffers only; each key keeps its scope membership.
    /// </summary>
    public void SwapData(string key1, string key2) {
      var mem1 = data[key1];
      var mem2 = data[key2];
      data[key1] = mem2;
      data[key2] = mem1;
    }

    /// <summary>
    /// The new bitmap is zeroed, then the first length bits are copied into it.
    /// </summary>
    public void CloneBitmap(string oldKey, string newKey, long length = -1) {
      if (length == -1) length = stateCount;
      AllocateBitmap(newKey, length);
      UnsafeBitSet oldMap;
      using (GetBitmap(oldKey, out oldMap)) {
        UnsafeBitSet newMap;
        using (GetBitmap(newKey, out newMap)) oldMap.CopyTo(newMap, 0, length);
      }
    }

    /// <summary>
    /// The copy has the old buffer's byte length and is not zeroed, since every byte is then
    /// overwritten.
    /// </summary>
    public unsafe void CloneData(string oldKey, string newKey) {
      var oldMemory = data[oldKey];
      AllocateData(newKey, oldMemory.Length);
      byte* oldPtr;
      using (GetData(oldKey, out oldPtr)) {
        byte* newPtr;
        using (GetData(newKey, out newPtr)) Buffer.MemoryCopy(oldPtr, newPtr, oldMemory.Length, oldMemory.Length);
      }
    }

    public void ClearData() {
      // Keys are copied first because DropData removes entries from the dictionary.
      foreach (var key in data.Keys.ToList()) DropData(key);
    }

    /// <summary>
    /// Replaces each character listed by Path.GetInvalidPathChars with a hyphen.
    /// </summary>
    private static string RemoveInvalidPathChars(string key) {
      foreach (var c in Path.GetInvalidPathChars()) key = key.Replace(c, '-');
      return key;
    }

    public DirectoryInfo Folder => folder;
    public long StateCount => stateCount;
    public int AtomicPropositionCount => atomicPropositionCount;
    public long TransitionCount => transitionCount;
    public long BranchCount => branchCount;
    public int RewardCount => rewardCount;

    public Partition[] Partitions {
      get {
        // Partitions cannot be read while an expansion is active.
        if (appendAccessor != null) throw new InvalidOperationException();
        if (partitions == null) {
          // Lazy default: one partition with index 0 spanning every state and no successors.
          partitions = new[] { new Partition(0, 0, stateCount, new int[] { }, this) };
          partitionsAreForwardAcyclic = true;
        }
        return partitions;
      }
    }

    public bool PartitionsAreForwardAcyclic => partitionsAreForwardAcyclic;
  }
}
