/*
 * Pairs a delegate with its state object; each pair class is filled by a wrapper method and passed
 * as state to the DiskHelper.InvokeCallback adapter with the same letter.
 */
using System;

namespace Buffers
{
  internal class CallbackPairA
  {
    public Delegate Callback;
    public Object State;
  }

  internal class CallbackPairB
  {
    public Delegate Callback;
    public Object State;
  }

  internal class CallbackPairC
  {
    public Delegate Callback;
    public Object State;
  }

  internal class CallbackPairD
  {
    public Delegate Callback;
    public Object State;
  }

  internal class CallbackPairE
  {
    public Delegate Callback;
    public Object State;
  }

internal class ReadRequest
{
  public MutableBytePtr Buffer;
  public int Offset;
}

internal class WriteRequest
{
  public MutableBytePtr Buffer;
  public int Offset;
}
}
