/*
 * Rewrites expressions and assignments so that array and datatype variables are replaced by the
 * scalar variables registered for them with AddReplacement; those registrations are looked up
 * throughout every rewrite. The Traverse overrides rebuild an access from its rewritten children,
 * pushing the access into any choices, and then call Transform. Transform resolves accesses on
 * replaced variables or on literals into a single element or a choice chain over the index.
 * Equality and inequality between two lvalues of the same datatype are expanded member by member.
 * Assignments are split: a whole composite target yields one assignment per component, and an
 * indexed or member target yields assignments on the matching replacement variables.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
  public sealed class CompositeTypeRemover : ExpressionTransformer
  {
    private ComponentErrorHandler addError;
    /// <summary>
    /// Maps each composite variable to its replacement variables, ordered by element index or by
    /// member position in the datatype.
    /// </summary>
    private Dictionary<VariableSymbol, VariableSymbol[]> variables = new Dictionary<VariableSymbol, VariableSymbol[]>();

    public CompositeTypeRemover(ComponentErrorHandler addError)
    {
      this.addError = addError;
    }

    public Expression RemoveCompositeTypes(Expression element)
    {
      return DoTransform(element);
    }

    public Assignment[] RemoveCompositeTypes(Assignment[] assignments)
    {
      // One assignment can expand into several, so the lazy per-assignment sequences are flattened
      // and forced here; errors raised during expansion surface while ToArray runs.
      return assignments.SelectMany(a => TransformAssignment(a)).ToArray();
    }

    public void AddReplacement(VariableSymbol variable, VariableSymbol[] replacement)
    {
      // Dictionary.Add throws ArgumentException if the same variable is registered twice.
      variables.Add(variable, replacement);
    }

    public VariableSymbol[] GetReplacement(VariableSymbol variable)
    {
      return variables[variable];
    }

    /// <summary>
    /// Once a child has been rewritten, the array part may have become a Choice, so the access is
    /// pushed into its branches before Transform runs. An unchanged element is handed on as is.
    /// </summary>
    protected internal override Expression Traverse(ArrayAccess element)
    {
      bool isChanged = false;

      Expression t1 = DispatchTraverse(element.Array, ref isChanged);
      Expression t2 = DispatchTraverse(element.Indexer, ref isChanged);

      return DispatchTransform(isChanged ? DistributeArrayAccessOverChoices(t1, t2, element.Location) : element);
    }

    protected internal override Expression Transform(ArrayAccess element)
    {
      VariableReference vr = element.Array as VariableReference;
      if (vr != null)
      {
        // Variables without registered replacements are left as array accesses.
        if (variables.ContainsKey(vr.Variable) == false)
          return element;

        NumericValue index = element.Indexer as NumericValue;
        if (index != null)
        {
          // A constant index picks the replacement directly. The value is cast to int and must lie
          // within the replacement array, or ErrorException is thrown.
          int id = (int)index.Value;
          if (id >= 0 && id < variables[vr.Variable].Length)
            return new VariableReference(variables[vr.Variable][id], element.Location);
          else
            throw new ErrorException(String.Empty, "Invalid array index.", index.Location);
        }
        else
        {
          // A computed index becomes a chain of choices built from index 0 upward. With
          // replacements a0, a1, a2 the result is (i == 2 ? a2 : (i == 1 ? a1 : a0)), so any index
          // other than 1 or 2, out-of-range ones included, yields a0.
          int l = variables[vr.Variable].Length;

          Expression retVal = null;

          for (int i = 0; i < l; ++i)
          {
            Expression c1 = new Equal(element.Indexer, new NumericValue(i, element.Location), element.Location);
            Expression a1 = new VariableReference(variables[vr.Variable][i], element.Location);
            retVal = retVal == null ? a1 : new Choice(c1, a1, retVal, element.Location);
          }

          return retVal;
        }
      }

      ArrayValue av = element.Array as ArrayValue;
      if (av != null)
      {
        // Indexing an array literal starts from the element type's default initial value, which is
        // also the result for a constant index at or beyond the end.
        Expression retVal = element.Type.GetDefaultInitialValue(av.Location);

        NumericValue indexer = element.Indexer as NumericValue;
        if (indexer != null)
        {
          int index = (int)indexer.Value;
          if (index >= av.Elements.Length)
            return retVal;

          if (index >= 0)
            return av.Elements[index];
          else
            throw new ErrorException(String.Empty, "Invalid array index.", indexer.Location);
        }

        // For elements e0 and e1 this builds (i == 1 ? e1 : (i == 0 ? e0 : default)), so a
        // computed index outside the literal yields the default.
        for (int i = 0; i < av.Elements.Length; ++i)
        {
          Equal c1 = new Equal(element.Indexer, new NumericValue(i, element.Location), element.Location);
          retVal = new Choice(c1, av.Elements[i], retVal, element.Location);
        }

        return retVal;
      }

      return element;
    }

    protected internal override Expression Traverse(DatatypeAccess element)
    {
      bool isChanged = false;

      Expression t1 = DispatchTraverse(element.Structure, ref isChanged);
      return DispatchTransform(isChanged ? DistributeStructureAccessOverChoices(t1, element.MemberName, element.Location) : element);
    }

    protected internal override Expression Transform(DatatypeAccess element)
    {
      VariableReference vr = element.Structure as VariableReference;
      if (vr != null)
      {
        if (variables.ContainsKey(vr.Variable) == false)
          return element;

        // The member's position in the datatype selects the replacement, so the replacement array
        // must follow the datatype's member order.
        Datatype st = (Datatype)element.Structure.Type;
        return new VariableReference(variables[vr.Variable][st.IndexOf(element.MemberName)], element.Location);
      }

      DatatypeValue sv = element.Structure as DatatypeValue;
      if (sv != null)
      {
        // A member omitted from a datatype literal reads as the default initial value of that
        // member's declared type.
        var i = Array.FindIndex(sv.MemberValues, mv => mv.Member == element.MemberName);
        if (i == -1)
        {
          return sv.Datatype.Members[sv.Datatype.IndexOf(element.MemberName)].Type.GetDefaultInitialValue(element.Location);
        }
        return sv.MemberValues[i].Value;
      }

      return element;
    }

    private IEnumerable<Assignment> TransformAssignment(Assignment element)
    {
      VariableReference vr = element.Left as VariableReference;
      if (vr != null)
      {
        // A whole-array assignment a := r becomes a_k := r[k] for each replacement, with the
        // access pushed through any choices in r and then transformed. Datatype targets are split
        // the same way, per member name.
        if (vr.Variable.Type is ArrayType)
        {
          for (int i = 0; i < variables[vr.Variable].Length; ++i)
          {
            VariableReference target = new VariableReference(variables[vr.Variable][i], element.Location);
            yield return new Assignment(target, DoTransform(DistributeArrayAccessOverChoices(element.Right, new NumericValue(i, element.Location), element.Location)), element.Index, element.Location);
          }
        }
        else if (vr.Variable.Type is Datatype)
        {
          Datatype sType = (Datatype)vr.Variable.Type;
          for (int i = 0; i < variables[vr.Variable].Length; ++i)
          {
            VariableReference target = new VariableReference(variables[vr.Variable][i], element.Location);
            yield return new Assignment(target, DoTransform(DistributeStructureAccessOverChoices(element.Right, sType.Members[i].Name, element.Location)), element.Index, element.Location);
          }
        }
        else if (vr.Variable.Type is OptionType)
        {
          throw new NotImplementedException();
        }
        else
        {
          // Assignments to variables of other types are yielded unchanged.
          yield return element;
        }
      }
      else
      {
        foreach (var a in TransformCompositeTypeAccessAssignment(element, x => x))
          yield return a;
      }
    }

    /// <summary>
    /// Handles targets built from accesses. When an access sits on something other than a variable,
    /// the method recurses into the inner target, and wrapLhs rebuilds the outer accesses around
    /// whatever the inner one resolves to. For s.arr[i], the inner s.arr resolves to its
    /// replacement variable, which is then wrapped back into an index access.
    /// </summary>
    private IEnumerable<Assignment> TransformCompositeTypeAccessAssignment(Assignment element, Func<LValue, LValue> wrapLhs)
    {
      VariableReference vr = element.Left as VariableReference;
      if (vr != null)
      {
        // Reached only by recursion, when the inner target is a plain variable; the outer accesses
        // are rebuilt around it.
        yield return new Assignment(wrapLhs(vr), element.Right, element.Index, element.Location);
      }
      else
      {
        ArrayAccess aa = element.Left as ArrayAccess;
        if (aa != null)
        {
          VariableReference avr = aa.Array as VariableReference;
          if (avr == null)
          {
            foreach (var a in TransformCompositeTypeAccessAssignment(new Assignment(aa.Array, element.Right, element.Index, element.Location), lhs => wrapLhs(new ArrayAccess(lhs, aa.Indexer, aa.Location))))
              yield return a;
          }
          else
          {
            NumericValue index = aa.Indexer as NumericValue;
            if (index != null)
            {
              LValue t1 = wrapLhs(new VariableReference(variables[avr.Variable][(int)index.Value], element.Right.Location));
              yield return new Assignment(t1, DoTransform(element.Right), element.Index, element.Location);
            }
            else
            {
              var opAssgn = element.IsOperatorAssignment();

              Expression tRight = null;
              Expression tIndexer = DoTransform(aa.Indexer);

              // Each replacement receives its own assignment, because the index is only known when
              // the model runs.
              for (int i = 0; i < variables[avr.Variable].Length; ++i)
              {
                LValue t1 = wrapLhs(new VariableReference(variables[avr.Variable][i], element.Right.Location));
                Expression t2;
                // For compound arithmetic assignments, the operator is applied to every
                // replacement, with a neutral operand wherever the index does not match. For a[i]
                // += x over a0..a2 this gives a_k := a_k + (i == k ? x : 0); multiplication and
                // division use 1 instead of 0.
                if (opAssgn != null && (opAssgn.Item2 == typeof(Addition) || opAssgn.Item2 == typeof(Subtraction) || opAssgn.Item2 == typeof(Multiplication) || opAssgn.Item2 == typeof(Division)))
                {
                  Expression compensation;
                  if (opAssgn.Item2 == typeof(Addition) || opAssgn.Item2 == typeof(Subtraction))
                    compensation = new NumericValue(0, element.Right.Location);
                  else
                    compensation = new NumericValue(1, element.Right.Location);

                  Choice choice = new Choice(new Equal(tIndexer, new NumericValue(i, tIndexer.Location), tIndexer.Location), DoTransform(opAssgn.Item1), compensation, element.Left.Location);
                  // The operator object is built by reflection, so its type needs a public
                  // constructor taking two Expressions and an ILocation.
                  t2 = (Expression)opAssgn.Item2.GetConstructor(new Type[] { typeof(Expression), typeof(Expression), typeof(ILocation) }).Invoke(new object[] { t1, choice, element.Right.Location });
                }
                else
                {
                  // Plain assignments keep the old value where the index does not match: a_k := (i
                  // == k ? r : a_k), with r transformed once and reused.
                  Equal c1 = new Equal(tIndexer, new NumericValue(i, tIndexer.Location), tIndexer.Location);
                  tRight = tRight ?? DoTransform(element.Right);
                  t2 = new Choice(c1, tRight, t1, element.Left.Location);
                }
                yield return new Assignment(t1, t2, element.Index, element.Location);
              }
            }
          }
        }
        else
        {
          DatatypeAccess sa = element.Left as DatatypeAccess;
          if (sa != null)
          {
            VariableReference s1 = sa.Structure as VariableReference;
            if (s1 == null)
            {
              foreach (var a in TransformCompositeTypeAccessAssignment(new Assignment(sa.Structure, element.Right, element.Index, element.Location), lhs => wrapLhs(new DatatypeAccess(lhs, sa.MemberName, sa.Location))))
                yield return a;
            }
            else
            {
              // A member access on a variable resolves straight to that member's replacement
              // variable.
              yield return new Assignment(wrapLhs((LValue)Transform(sa)), DoTransform(element.Right), element.Index, element.Location);
            }
          }
          else if (element.Left is ArrayValue)
          {
            throw new NotImplementedException();
          }
          else if (element.Left is OptionAccess)
          {
            throw new NotImplementedException();
          }
          else if (element.Left is DatatypeValue)
          {
            throw new NotImplementedException();
          }
          else
          {
            throw new NotImplementedException();
          }
        }
      }
    }

    private Expression TransformCompositeOperation(BinaryOperator element, Func<Expression, Expression, Expression> opCtor, Func<Expression, Expression, Expression> combCtor)
    {
      LValue left = element.Left as LValue;
      LValue right = element.Right as LValue;
      if (left == null || right == null)
        return element;

      Datatype lType = left.Type as Datatype;
      Datatype rType = right.Type as Datatype;

      if (lType != null && rType != null)
      {
        return TransformStructureOperation(element, left, right, lType, rType, opCtor, combCtor);
      }

      return element;
    }

    private Expression TransformStructureOperation(BinaryOperator element, LValue left, LValue right, Datatype leftType, Datatype rightType, Func<Expression, Expression, Expression> ctor, Func<Expression, Expression, Expression> combCtor)
    {
      // Only operands of the same datatype are expanded; otherwise the comparison is returned
      // untouched.
      if (leftType != rightType)
        return element;

      Expression retVal = null;
      // Members are combined left to right, so s == t with members x, y, z becomes ((s.x == t.x &&
      // s.y == t.y) && s.z == t.z). The result is transformed again so the new member accesses
      // resolve.
      foreach (var m in leftType.Members)
      {
        DatatypeAccess t1 = new DatatypeAccess(left, m.Name, element.Location);
        DatatypeAccess t2 = new DatatypeAccess(right, m.Name, element.Location);
        Expression r1 = ctor(t1, t2);
        retVal = retVal == null ? r1 : combCtor(retVal, r1);
      }
      return DoTransform(retVal);
    }

    protected internal override Expression Transform(Equal element)
    {
      return TransformCompositeOperation(element, (e1, e2) => new Equal(e1, e2, element.Location), (e1, e2) => new BooleanAnd(e1, e2, element.Location));
    }

    protected internal override Expression Transform(NotEqual element)
    {
      // Inequality expands with OR, since two records differ when any member differs.
      return TransformCompositeOperation(element, (e1, e2) => new NotEqual(e1, e2, element.Location), (e1, e2) => new BooleanOr(e1, e2, element.Location));
    }

    /// <summary>
    /// Pushes an index through nested choices down to their lvalue leaves, so (c ? x : y)[i]
    /// becomes (c ? x[i] : y[i]). A leaf that is neither an lvalue nor a choice throws
    /// InvalidOperationException.
    /// </summary>
    private Expression DistributeArrayAccessOverChoices(Expression exp, Expression indexer, ILocation loc)
    {
      LValue target = exp as LValue;
      if (target != null)
      {
        return new ArrayAccess(target, indexer, loc);
      }

      Choice choice = exp as Choice;
      if (choice != null)
      {
        return new Choice(choice.Condition, DistributeArrayAccessOverChoices(choice.Consequence, indexer, loc), DistributeArrayAccessOverChoices(choice.Alternative, indexer, loc), choice.Location);
      }

      throw new InvalidOperationException();
    }

    /// <summary>
    /// Does the same for member access: (c ? x : y).m becomes (c ? x.m : y.m).
    /// </summary>
    private Expression DistributeStructureAccessOverChoices(Expression exp, string memberName, ILocation loc)
    {
      LValue target = exp as LValue;
      if (target != null)
      {
        return new DatatypeAccess(target, memberName, loc);
      }

      Choice choice = exp as Choice;
      if (choice != null)
      {
        return new Choice(choice.Condition, DistributeStructureAccessOverChoices(choice.Consequence, memberName, loc), DistributeStructureAccessOverChoices(choice.Alternative, memberName, loc), choice.Location);
      }

      throw new InvalidOperationException();
    }
  }
}
