/*
 * Adds LINQ overloads that compare items by a selected value instead of an IEqualityComparer, plus
 * left and right outer joins, dictionary building that tolerates duplicate keys, and an In filter
 * for queries. Each selector overload hands its expression to EqualityComparerFactory, which
 * compares and hashes items by the selected value, and then defers to the standard LINQ operator.
 * In builds a predicate tree of OR-ed equality tests through CreateContainsExpression and Replace,
 * so a query provider can translate it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;


namespace System
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Delegates to the indexed overload and ignores the index.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // The action is checked before any item is read. Enumeration then happens at once,
            // unlike deferred LINQ operators.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            else
            {
                source.ForEach((v, i) => action(v));
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            else
            {
                // Indexes count from 0 in enumeration order: items a, b give action(a, 0) and then
                // action(b, 1).
                int count = 0;
                foreach (var item in source)
                {
                    action(item, count++);
                }

            }
        }

        /// <summary>
        /// Keeps the first item for each selected value; for example, people selected by t =&gt;
        /// t.Name keeps one person per name.
        /// </summary>
        public static IEnumerable<TSource> Distinct<TSource, TComparer>(this IEnumerable<TSource> source, Expression<Func<TSource, TComparer>> comparerSelector)
        {
            return source.Distinct(EqualityComparerFactory<TSource>.Create(comparerSelector));
        }

        public static IEnumerable<TSource> Intersect<TSource, TComparer>(this IEnumerable<TSource> first, IEnumerable<TSource> second, Expression<Func<TSource, TComparer>> comparerSelector)
        {
            return first.Intersect(second, EqualityComparerFactory<TSource>.Create(comparerSelector));
        }

        public static IEnumerable<TSource> Union<TSource, TComparer>(this IEnumerable<TSource> first, IEnumerable<TSource> second, Expression<Func<TSource, TComparer>> comparerSelector)
        {
            return first.Union(second, EqualityComparerFactory<TSource>.Create(comparerSelector));
        }

        /// <summary>
        /// The comparer works on keys, so the second selector maps a key to the value actually
        /// compared.
        /// </summary>
        public static IEnumerable<IGrouping<TKey, TSource>> GroupBy<TSource, TKey, TComparer>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Expression<Func<TKey, TComparer>> comparerKeySelector)
        {
            return source.GroupBy(keySelector, EqualityComparerFactory<TKey>.Create(comparerKeySelector));
        }

        public static IEnumerable<TResult> GroupJoin<TOuter, TInner, TKey, TResult, TComparer>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, IEnumerable<TInner>, TResult> resultSelector, Expression<Func<TKey, TComparer>> comparerKeySelector)
        {
            return outer.GroupJoin(inner, outerKeySelector, innerKeySelector, resultSelector, EqualityComparerFactory<TKey>.Create(comparerKeySelector));
        }

        /// <summary>
        /// Removes items of first whose selected value appears in second. Duplicates in first also
        /// collapse, because Except returns a set.
        /// </summary>
        public static IEnumerable<TSource> Except<TSource, TComparer>(this IEnumerable<TSource> first, IEnumerable<TSource> second, Expression<Func<TSource, TComparer>> comparerSelector)
        {
            return first.Except(second, EqualityComparerFactory<TSource>.Create(comparerSelector));
        }

        public static bool Contains<TSource, TComparer>(this IEnumerable<TSource> source, TSource value, Expression<Func<TSource, TComparer>> comparerSelector)
        {
            return source.Contains(value, EqualityComparerFactory<TSource>.Create(comparerSelector));
        }

        public static IEnumerable<TResult> Join<TOuter, TInner, TKey, TResult, TComparer>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector, Expression<Func<TKey, TComparer>> comparerSelector)
        {
            return outer.Join(inner, outerKeySelector, innerKeySelector, resultSelector, EqualityComparerFactory<TKey>.Create(comparerSelector));
        }

        /// <summary>
        /// Each outer item with no inner match still yields one result, with defaultValue standing
        /// in for the inner item.
        /// </summary>
        public static IEnumerable<TResult> LeftJoin<TOuter, TInner, TKey, TResult>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector, TInner defaultValue = default, IEqualityComparer<TKey> comparer = null)
        {
            // Without a comparer the default key comparer is used. Outer [1, 2] against inner [1]
            // yields (1, 1) and (2, defaultValue); an outer item with two matches yields two
            // results.
            return (comparer == null ? outer.GroupJoin(inner, outerKeySelector, innerKeySelector, (t, u) => new { outer = t, innerGroup = u }) : outer.GroupJoin(inner, outerKeySelector, innerKeySelector, (t, u) => new { outer = t, innerGroup = u }, comparer))
            .SelectMany(t => t.innerGroup.DefaultIfEmpty(defaultValue), (t, u) => resultSelector(t.outer, u));
        }

        /// <summary>
        /// Built by grouping outer items under each inner item, so every inner item yields at least
        /// one result; the outer argument is defaultValue when nothing matches.
        /// </summary>
        public static IEnumerable<TResult> RightJoin<TOuter, TInner, TKey, TResult>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector, TOuter defaultValue = default, IEqualityComparer<TKey> comparer = null)
        {
            // Results follow the order of inner, and resultSelector still receives the outer item
            // first.
            return (comparer == null ? inner.GroupJoin(outer, innerKeySelector, outerKeySelector, (t, u) => new { inner = t, outerGroup = u }) : inner.GroupJoin(outer, innerKeySelector, outerKeySelector, (t, u) => new { inner = t, outerGroup = u }, comparer))
               .SelectMany(t => t.outerGroup.DefaultIfEmpty(defaultValue), (t, u) => resultSelector(u, t.inner));
        }

        public static Dictionary<TKey, TElement> ToSafeDictionary<TSource, TKey, TElement>(this IEnumerable<TSource> source, Expression<Func<TSource, TKey>> keySelector, Func<TSource, TElement> elementSelector)
        {
            // Running Distinct by key before ToDictionary stops duplicate keys from throwing. The
            // first item for each key wins, so [(1,a),(1,b)] keyed by the number gives {1: a}. A
            // null key still throws in ToDictionary.
            return source.Distinct(keySelector).ToDictionary(keySelector.Compile(), elementSelector);
        }

        public static Dictionary<TKey, TSource> ToSafeDictionary<TSource, TKey>(this IEnumerable<TSource> source, Expression<Func<TSource, TKey>> keySelector)
        {
            // Same first-wins rule, with the item itself as the value.
            return source.Distinct(keySelector).ToDictionary(keySelector.Compile());
        }

        public static IQueryable<TElement> In<TElement, TKey>(this IQueryable<TElement> source, Expression<Func<TElement, TKey>> keySelector, IEnumerable<TKey> keys)
        {
            // Keys [3, 5] with t => t.Id give the filter t => t.Id == 3 | t.Id == 5.
            var contains = CreateContainsExpression(keySelector, keys);
            return source.Where(contains);
        }

        /// <summary>
        /// keySelector must be a plain member access such as t =&gt; t.Id, because its body is read
        /// as a MemberExpression.
        /// </summary>
        private static Expression<Func<TElement, bool>> CreateContainsExpression<TElement, TKey>(Expression<Func<TElement, TKey>> keySelector, IEnumerable<TKey> keys)
        {
            // A new parameter is created and swapped into the member access, so the result is a
            // standalone lambda over that parameter.
            var parameterExpression = Expression.Parameter(typeof(TElement), "t");
            var propertyExpression = keySelector.Body as System.Linq.Expressions.MemberExpression;
            BinaryExpression result = null;
            // replace the parameter
            propertyExpression = propertyExpression.Replace(propertyExpression.Expression, parameterExpression) as MemberExpression;

            // Keys are embedded as constants in a single pass, and duplicate keys give duplicate
            // tests.
            foreach (var key in keys)
            {
                var keyExpression = Expression.Constant(key);
                var equalExpression = Expression.Equal(propertyExpression, keyExpression);
                // Tests nest to the left as ((a | b) | c), using a non-short-circuit Or, which
                // accepts bool operands.
                result = result == null ? equalExpression : Expression.Or(result, equalExpression);
            }

            // With no keys the body is the constant false, so the filter matches nothing rather
            // than everything.
            return Expression.Lambda<Func<TElement, bool>>(result ?? (Expression)Expression.Constant(false), parameterExpression);
        }

        public static System.Linq.Expressions.Expression Replace(this System.Linq.Expressions.Expression expression, System.Linq.Expressions.Expression searchEx, System.Linq.Expressions.Expression replaceEx)
        {
            // Every node identical to searchEx, at any depth, is replaced by replaceEx.
            return new ReplaceExpressionVisitor(searchEx, replaceEx).Visit(expression);
        }

        class ReplaceExpressionVisitor : System.Linq.Expressions.ExpressionVisitor
        {
            private readonly System.Linq.Expressions.Expression from, to;
            public ReplaceExpressionVisitor(System.Linq.Expressions.Expression from, System.Linq.Expressions.Expression to)
            {
                this.from = from;
                this.to = to;
            }
            public override System.Linq.Expressions.Expression Visit(System.Linq.Expressions.Expression node)
            {
                // == here is reference equality, so only that exact node instance matches, and the
                // replacement itself is not visited further.
                return node == from ? to : base.Visit(node);
            }
        }

        /// <summary>
        /// Builds a comparer from two delegates; Create is the only way to make one, since the
        /// constructor is private.
        /// </summary>
        class EqualityComparerFactory<T> : EqualityComparer<T>
        {
            private readonly Func<T, T, bool> _comparer;
            private readonly Func<T, int> _hashFactory;

            public static EqualityComparerFactory<T> Create<TComparer>(Expression<Func<T, TComparer>> comparerSelector)
            {
                // The selector is compiled on every Create call, so each selector-based LINQ call
                // compiles its expression once.
                var compilerSelector = comparerSelector.Compile();
                // The hash comes from the selected value, so equal keys land in the same bucket; a
                // null selected value hashes to 0.
                return new EqualityComparerFactory<T>((a, b) => object.Equals(compilerSelector(a), compilerSelector(b)), t => EqualityComparer<TComparer>.Default.GetHashCode(compilerSelector(t)));
            }

            private EqualityComparerFactory(Func<T, T, bool> Comparer, Func<T, int> HashCodeFactory)
            {
                _comparer = Comparer;
                // Create always passes a hash function; the constant 0 fallback would put every
                // item in one bucket.
                _hashFactory = HashCodeFactory ?? (t => 0);
            }

            /// <summary>
            /// Equality uses object.Equals on the selected values, so two nulls are equal and value
            /// types are compared after boxing.
            /// </summary>
            public override bool Equals(T x, T y) => _comparer(x, y);
            public override int GetHashCode(T obj) => _hashFactory(obj);
        }
    }
}
