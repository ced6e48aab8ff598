/*
 * Event handler signature, with sender and plain EventArgs, for cursor-move notifications.
 */
using System;

namespace PowerBox.UIGraph;
public delegate void CursorMoveHandler(object sender, EventArgs e);
