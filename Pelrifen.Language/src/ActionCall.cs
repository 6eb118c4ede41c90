/*
 * Represents one action call in a process body: an edge label paired with a synchronisation role.
 * It offers a check that the role fits the label's sync mode, a text form such as "a!" or "b?",
 * and structural equality and hashing. It also double-dispatches into a syntax transformer and
 * records its label in the inherited edge label set.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
  public sealed class ActionCall : Construct
  {
    // Action.
    private readonly PelrifenEdgeLabel action;
    // Role
    private readonly SyncRole syncRole;

    // Constructs an action call.
    public ActionCall(PelrifenEdgeLabel action, SyncRole syncRole, ILocation location)
      : base(location)
    {
      if (action == null)
        throw new ArgumentNullException(nameof(action));
      this.action = action;
      this.syncRole = syncRole;
    }

    // Check if action has a sync role if necessary.
    public bool CheckSyncRole(bool throwOnError = false)
    {
      // A plain Sync role is rejected for binary and broadcast labels, which need a Send or
      // Receive role.
      if (syncRole == SyncRole.Sync && (action.SyncMode == Pelrifen.Language.SyncMode.Binary || action.SyncMode == Pelrifen.Language.SyncMode.Broadcast))
      {
        if (throwOnError)
          throw new ErrorException(string.Empty, "Binary or broadcast action calls must be sending or receiving.", Location);
        return false;
      }

      // Send or Receive is allowed only for binary or broadcast labels; with throwOnError false
      // the caller just gets false.
      if (syncRole != SyncRole.Sync && action.SyncMode != Pelrifen.Language.SyncMode.Binary && action.SyncMode != Pelrifen.Language.SyncMode.Broadcast)
      {
        if (throwOnError)
          throw new ErrorException(string.Empty, "Patient, impatient or non-synchronising action calls cannot be sending or receiving.", Location);
        return false;
      }

      return true;
    }

    // The action.
    public PelrifenEdgeLabel Action => action;

    // The syncrole.
    public SyncRole SyncRole => syncRole;

    public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
    {
      // The set is created on first use. The result is true only when a non-silent label is newly
      // added, so a repeated label or the Silent label reports no change.
      edgeLabels ??= new HashSet<PelrifenEdgeLabel>();
      return action != PelrifenEdgeLabel.Silent && edgeLabels.Add(action);
    }

    // Returns string representation.
    public override string ToString()
    {
      return ToString(null);
    }

    public string ToString(Func<PelrifenEdgeLabel, string> renaming = null)
    {
      // A given renaming replaces the label name; e.g. label a with role Send gives "a!", with
      // role Sync just "a".
      return (renaming == null ? action.Name : renaming(action)) + SyncRoleToString(syncRole);
    }

    public static string SyncRoleToString(SyncRole role)
    {
      switch (role)
      {
        case SyncRole.Receive: return "?";
        case SyncRole.Send: return "!";
      }
      return string.Empty;
    }

    public override bool Equals(Construct element)
    {
      if (element == this)
        return true;

      // Unequal hash codes rule out equality cheaply before the fields are compared.
      if (element == null || element.GetHashCode() != GetHashCode())
        return false;

      ActionCall call = element as ActionCall;
      return call != null && call.action == action && call.syncRole == syncRole;
    }

    // See base.
    protected override int GetSyntaxHashCodeValue()
    {
      return Hashing.ExtendHashCode(base.GetSyntaxHashCodeValue(), action).ExtendHashCode(syncRole);
    }

    protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
    {
      // Double dispatch: the transformer's ActionCall overload does the work.
      return transformer.Traverse(this);
    }

    protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
    {
      return transformer.Transform(this);
    }
  }
}
